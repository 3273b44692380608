namespace Lornevex.Library.Certificates;

/// <summary>
/// The outcome of an installer's installation.
/// </summary>
public enum TrustInstallationResult
{
    /// <summary>
    /// The CA was installed.
    /// </summary>
    Success,
    /// <summary>
    /// The CA was installed already.
    /// </summary>
    AlreadyInstalled,
    /// <summary>
    /// The trust store needs administrator rights.
    /// </summary>
    RequiresElevation,
    /// <summary>
    /// The installation failed.
    /// </summary>
    Failed,
}
