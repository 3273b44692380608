namespace Lornevex.Library.Certificates;

/// <summary>
/// The result of renewing the server certificate with an existing CA.
/// </summary>
public class CertificateRenewalResult
{
    /// <summary>
    /// Gets or sets a value indicating whether the server certificate was renewed.
    /// </summary>
    public bool Renewed { get; set; }
    /// <summary>
    /// Gets or sets why the renewal failed.
    /// </summary>
    public string? RenewalFailedReason { get; set; }
    /// <summary>
    /// Gets or sets the renewed server certificate.
    /// </summary>
    public ServerCertificateData? RenewedCertificate { get; set; }
}
