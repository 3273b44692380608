namespace Lornevex.Library.Interface;

/// <summary>
/// Thrown when the folder of a backend does not exist.
/// </summary>
public class FolderMissingException(string message, Exception? innerException = null) : Exception(message, innerException);
