namespace Lornevex.Library.Interface;

/// <summary>
/// An entry in a backend's file listing.
/// </summary>
public interface IFileEntry
{
    /// <summary>
    /// The name of the entry, relative to the listed folder.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// True when the entry is a folder.
    /// </summary>
    bool IsFolder { get; }
}
