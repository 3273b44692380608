namespace Lornevex.Library.Interface;

/// <summary>
/// Thrown when the source refuses access to an entry; the entry is recorded as a gap.
/// </summary>
/// <param name="Reason">A user-facing explanation of the refusal.</param>
public class SourceEntryAccessDeniedException(string message, string Reason, Exception? innerException = null) : UnauthorizedAccessException(message, innerException)
{
    public string Reason { get; } = Reason;
}
