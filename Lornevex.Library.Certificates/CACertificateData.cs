namespace Lornevex.Library.Certificates;

/// <summary>
/// A CA certificate as it is stored: the Base64 certificate, and its private key as Base64 PKCS#8
/// encrypted with the password.
/// </summary>
public class CACertificateData
{
    /// <summary>
    /// Gets or sets the Base64 CA certificate.
    /// </summary>
    public string CACertificate { get; set; } = string.Empty;
    /// <summary>
    /// Gets or sets the CA's private key, as Base64 encrypted PKCS#8.
    /// </summary>
    public string CAKey { get; set; } = string.Empty;
    /// <summary>
    /// Gets or sets the password that encrypts the private key.
    /// </summary>
    public string CAPassword { get; set; } = string.Empty;
}
