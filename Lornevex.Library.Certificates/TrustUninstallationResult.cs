namespace Lornevex.Library.Certificates;

/// <summary>
/// The outcome of an installer's removal.
/// </summary>
public enum TrustUninstallationResult
{
    /// <summary>
    /// The CA was removed.
    /// </summary>
    Success,
    /// <summary>
    /// The CA was not in the trust store.
    /// </summary>
    NotFound,
    /// <summary>
    /// The trust store needs administrator rights.
    /// </summary>
    RequiresElevation,
    /// <summary>
    /// The removal failed.
    /// </summary>
    Failed,
}
