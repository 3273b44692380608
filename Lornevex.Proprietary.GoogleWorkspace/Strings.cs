/*
 * Builds the user-facing messages for refused downloads, API retries and organizational units that
 * cannot be found, by inserting the given values into fixed English text.
 */
namespace Lornevex.Proprietary.GoogleWorkspace;

/// <summary>
/// The user-facing messages of the Google Workspace provider.
/// </summary>
internal static class Strings
{
    public static string CannotDownloadFileReason(string reason)
        => $"The owner or an administrator has restricted the download of this file ({reason})";

    public static string CannotDownloadAbusiveFileReason(string reason)
        => $"Google has flagged this file as malware or abusive content, and only its owner can download it ({reason})";

    public static string CannotDownloadRevisionReason(string reason)
        => $"This revision of the file cannot be downloaded ({reason})";

    public static string ContentNotDownloadable(string description, string message)
        => $"Google refused the download of the content of {description}: {message}";

    public static string ContentGone(string description, string message)
        => $"The content of {description} is no longer available: {message}";

    public static string GoogleApiRetry(string path, int statusCode, int failedTry, TimeSpan delay)
        => $"The Google API request {path} failed with status {statusCode} on try {failedTry}; retrying in {delay.TotalSeconds:F1} seconds";

    public static string UserOrgUnitNotFound(string user, string path, string placedPath)
        => $"The organizational unit {path} of the user {user} was not found, so the user is placed under {placedPath}";

    public static string SharedDriveOrgUnitNotFound(string drive, string orgUnitId)
        => $"The organizational unit {orgUnitId} of the shared drive {drive} was not found, so the drive is placed under the root";
}
