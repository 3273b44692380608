namespace Lornevex.Library.Interface;

/// <summary>
/// Thrown when an entry of the source is skipped, and reported as a skip.
/// </summary>
public class SourceEntrySkippedException(string message, Exception? innerException = null) : Exception(message, innerException);
