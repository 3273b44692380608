namespace Lornevex.Library.Interface;

/// <summary>
/// Thrown when the folder of a backend does not exist.
/// </summary>
public class FolderMissingException(string message, Exception? innerException = null) : Exception(message, innerException);

/// <summary>
/// Thrown when the host key of a server is not the one that the options name.
/// </summary>
/// <param name="ReportedHostKey">The server's host key, in the format of the <c>ssh-fingerprint</c> option.</param>
public class HostKeyException(string message, string ReportedHostKey) : Exception(message)
{
    public string ReportedHostKey { get; } = ReportedHostKey;
}

/// <summary>
/// Thrown when the source refuses access to an entry; the entry is recorded as a gap.
/// </summary>
/// <param name="Reason">A user-facing explanation of the refusal.</param>
public class SourceEntryAccessDeniedException(string message, string Reason, Exception? innerException = null) : UnauthorizedAccessException(message, innerException)
{
    public string Reason { get; } = Reason;
}

/// <summary>
/// Thrown when an entry of the source is skipped, and reported as a skip.
/// </summary>
public class SourceEntrySkippedException(string message, Exception? innerException = null) : Exception(message, innerException);
