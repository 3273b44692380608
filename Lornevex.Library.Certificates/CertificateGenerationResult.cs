namespace Lornevex.Library.Certificates;

/// <summary>
/// The result of generating certificates; what is set is for the caller to store.
/// </summary>
public class CertificateGenerationResult
{
    /// <summary>
    /// Gets or sets a value indicating whether the certificates are in place.
    /// </summary>
    public bool Success { get; set; }
    /// <summary>
    /// Gets or sets the error message if generation failed.
    /// </summary>
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Gets or sets the outcome of the trust installation, when one was tried.
    /// </summary>
    public CATrustInstallationStatus? TrustInstallationStatus { get; set; }
    /// <summary>
    /// Gets or sets the new CA, when one was generated.
    /// </summary>
    public CACertificateData? CACertificate { get; set; }
    /// <summary>
    /// Gets or sets the new server certificate, when one was generated or renewed.
    /// </summary>
    public ServerCertificateData? ServerCertificate { get; set; }
}
