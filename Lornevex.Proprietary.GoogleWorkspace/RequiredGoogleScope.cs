namespace Lornevex.Proprietary.GoogleWorkspace;

/// <summary>
/// An OAuth authorization scope that the backup or restore requires.
/// </summary>
/// <param name="Name">The full OAuth scope URI, e.g. <c>https://www.googleapis.com/auth/drive.readonly</c></param>
/// <param name="Description">A user-facing description of what the scope authorizes</param>
/// <param name="RequiredForBackup">Whether a backup operation needs this scope</param>
/// <param name="RequiredForRestore">Whether a restore operation needs this scope</param>
/// <param name="CoveredBy">
/// A broader scope that also grants this one (for example <c>drive</c> implies
/// <c>drive.readonly</c>), if any.
/// </param>
public sealed record RequiredGoogleScope(
    string Name,
    string Description,
    bool RequiredForBackup,
    bool RequiredForRestore,
    string? CoveredBy = null);
