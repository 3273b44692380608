using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Lornevex.Library.Certificates;

/// <summary>
/// Generates the CA and the server certificate that it signs.
/// </summary>
public static class CertificateGenerator
{
    /// <summary>How long a generated CA is valid.</summary>
    public static readonly TimeSpan CAValidity = TimeSpan.FromDays(3650);

    /// <summary>How long a generated server certificate is valid.</summary>
    public static readonly TimeSpan ServerValidity = TimeSpan.FromDays(365);

    private const string ServerAuthenticationOid = "1.3.6.1.5.5.7.3.1";

    /// <summary>
    /// Generates a self-signed CA with a new ECDsa key, allowed only to sign certificates.
    /// </summary>
    /// <returns>The CA certificate and its private key.</returns>
    public static CACertificatePair GenerateCACertificate()
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest($"CN={Lornevex.Library.AutoUpdater.AutoUpdateSettings.AppName} Local CA", key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

        var now = DateTimeOffset.UtcNow;
        using var selfSigned = request.CreateSelfSigned(now.AddDays(-1), now.Add(CAValidity));
        // The pair keeps the key apart, so the certificate is kept without it.
        return new CACertificatePair(X509CertificateLoader.LoadCertificate(selfSigned.RawData), key);
    }

    /// <summary>
    /// Generates a server certificate signed by the CA, for server authentication, with each hostname in
    /// its subject alternative name: as an IP address where it is one, else as a DNS name.
    /// </summary>
    /// <param name="caCert">The CA certificate that signs it.</param>
    /// <param name="caKey">The CA's private key.</param>
    /// <param name="hostnames">The hostnames and IP addresses of the server.</param>
    /// <returns>The server certificate and its private key.</returns>
    public static ServerCertificatePair GenerateServerCertificate(X509Certificate2 caCert, ECDsa caKey, IEnumerable<string> hostnames)
    {
        var names = hostnames.ToList();
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest($"CN={names.FirstOrDefault() ?? "localhost"}", key, HashAlgorithmName.SHA256);

        var san = new SubjectAlternativeNameBuilder();
        foreach (var name in names)
        {
            if (System.Net.IPAddress.TryParse(name, out var address))
            {
                san.AddIpAddress(address);
            }
            else
            {
                san.AddDnsName(name);
            }
        }
        request.CertificateExtensions.Add(san.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid(ServerAuthenticationOid)], false));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(caCert, true, false));

        var now = DateTimeOffset.UtcNow;
        // The server certificate never outlives its CA.
        var notAfter = now.Add(ServerValidity) < caCert.NotAfter ? now.Add(ServerValidity) : new DateTimeOffset(caCert.NotAfter);
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7F;
        var certificate = request.Create(caCert.SubjectName, X509SignatureGenerator.CreateForECDsa(caKey), now.AddDays(-1), notAfter, serial);
        return new ServerCertificatePair(certificate, key);
    }

    /// <summary>
    /// Bundles the server certificate with its key, and the CA, into a password-protected PFX.
    /// </summary>
    /// <param name="serverPair">The server certificate and its key.</param>
    /// <param name="caPair">The CA that signed it.</param>
    /// <param name="password">The password of the bundle.</param>
    /// <returns>The PFX bundle.</returns>
    public static byte[] CreatePfxBundle(ServerCertificatePair serverPair, CACertificatePair caPair, string password)
    {
        using var serverWithKey = serverPair.Certificate.CopyWithPrivateKey(serverPair.PrivateKey);
        return new X509Certificate2Collection { serverWithKey, caPair.Certificate }.Export(X509ContentType.Pkcs12, password)!;
    }
}
