using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Lornevex.Library.Certificates;

/// <summary>
/// Turns certificates and keys into the text in which they are stored, and back.
/// </summary>
public static class CertificateStorageHelper
{
    private static readonly PbeParameters KeyEncryption = new(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 100_000);

    /// <summary>
    /// Generates a random password of 256 bits, as Base64.
    /// </summary>
    /// <returns>The password.</returns>
    public static string GeneratePfxPassword() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Serializes a CA: its certificate as Base64, and its private key as Base64 PKCS#8 encrypted with the password.
    /// </summary>
    /// <param name="pair">The CA and its private key.</param>
    /// <param name="password">The password that encrypts the private key.</param>
    /// <returns>The certificate and the key, as they are stored.</returns>
    public static (string Certificate, string Key) SerializeCACertificatePair(CACertificatePair pair, string password)
        => (Convert.ToBase64String(pair.Certificate.RawData),
            Convert.ToBase64String(pair.PrivateKey.ExportEncryptedPkcs8PrivateKey(password, KeyEncryption)));

    /// <summary>
    /// Reads a CA that <see cref="SerializeCACertificatePair"/> wrote.
    /// </summary>
    /// <param name="certificate">The Base64 certificate.</param>
    /// <param name="key">The Base64 encrypted private key.</param>
    /// <param name="password">The password that encrypts the private key.</param>
    /// <returns>The CA and its private key.</returns>
    /// <exception cref="CryptographicException">The password is wrong, or the data is not a CA key.</exception>
    public static CACertificatePair DeserializeCACertificatePair(string certificate, string key, string password)
    {
        var cert = DeserializeCertificate(certificate);
        var privateKey = ECDsa.Create();
        try
        {
            privateKey.ImportEncryptedPkcs8PrivateKey(password, Convert.FromBase64String(key), out _);
            return new CACertificatePair(cert, privateKey);
        }
        catch
        {
            privateKey.Dispose();
            cert.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Reads a Base64 certificate.
    /// </summary>
    /// <param name="base64">The Base64 certificate.</param>
    /// <returns>The certificate.</returns>
    public static X509Certificate2 DeserializeCertificate(string base64)
        => X509CertificateLoader.LoadCertificate(Convert.FromBase64String(base64));
}
