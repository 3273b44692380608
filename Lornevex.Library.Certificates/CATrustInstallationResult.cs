namespace Lornevex.Library.Certificates;

/// <summary>
/// Result of CA trust installation.
/// </summary>
public class CATrustInstallationResult
{
    /// <summary>
    /// Gets or sets the installation status.
    /// </summary>
    public CATrustInstallationStatus Status { get; set; }
    /// <summary>
    /// Gets or sets the error message if installation failed.
    /// </summary>
    public string? ErrorMessage { get; set; }
}
