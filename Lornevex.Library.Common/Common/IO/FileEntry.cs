using Lornevex.Library.Interface;

namespace Lornevex.Library.Common.IO;

/// <summary>
/// An entry in a backend's file listing.
/// </summary>
public class FileEntry(string name, long size, DateTime lastAccess, DateTime lastModification, bool isFolder, bool isArchived) : IFileEntry
{
    public string Name { get; set; } = name;
    /// <summary>The size in bytes, or -1 when unknown.</summary>
    public long Size { get; set; } = size;
    public DateTime LastAccess { get; set; } = lastAccess;
    public DateTime LastModification { get; set; } = lastModification;
    public bool IsFolder { get; set; } = isFolder;
    /// <summary>True when the entry lies in archive storage and must be restored before it is read.</summary>
    public bool IsArchived { get; set; } = isArchived;
}
