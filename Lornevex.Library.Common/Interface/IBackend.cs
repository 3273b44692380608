namespace Lornevex.Library.Interface;

/// <summary>
/// A storage backend that holds the backup's files in a folder.
/// </summary>
public interface IBackend : IDisposable
{
    /// <summary>
    /// Checks that the backend can be reached and that its folder exists.
    /// </summary>
    /// <exception cref="FolderMissingException">The folder does not exist.</exception>
    void Test();

    /// <summary>
    /// Creates the backend's folder.
    /// </summary>
    void CreateFolder();
}
