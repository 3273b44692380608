namespace Lornevex.Library.Certificates;

/// <summary>
/// The outcome of installing a CA in the trust store.
/// </summary>
public enum CATrustInstallationStatus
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
    /// This platform has no trust installer.
    /// </summary>
    NotSupported,
    /// <summary>
    /// The trust store needs administrator rights.
    /// </summary>
    RequiresElevation,
    /// <summary>
    /// The installation failed.
    /// </summary>
    Failed,
}
