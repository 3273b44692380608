using Lornevex.Library.Interface;
using Lornevex.Library.SourceProvider.ChangeTracking;
using Google.Apis.Drive.v3;

namespace Lornevex.Proprietary.GoogleWorkspace.SourceItems;

/// <summary>
/// An in-memory snapshot of changed Drive files with parent-child structure.
/// Files are indexed by their parent folder ID.
/// </summary>
/// <param name="map">The folder map that tracks folder entries encountered during enumeration</param>
internal sealed class DriveChangeSet(FolderMap map)
{
    /// <summary>
    /// Ordinal comparison because Drive IDs are opaque and must match exactly, never by culture or
    /// case rules.
    /// </summary>
    private readonly Dictionary<string, List<Google.Apis.Drive.v3.Data.File>> _childrenByParent = new(StringComparer.Ordinal);

    /// <summary>
    /// The folder map that tracks folder entries encountered during enumeration.
    /// </summary>
    public FolderMap Map { get; } = map;

    /// <summary>
    /// A set of folder IDs that have been moved. This is used to determine whether a
    /// moved folder should be treated as a new entry or a moved entry.
    /// </summary>
    public HashSet<string> MovedFolders { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Registers a Drive file as a child of a known (or unknown) parent folder ID.
    /// </summary>
    /// <param name="parentId">The parent folder ID</param>
    /// <param name="file">The Drive file</param>
    public void Add(string parentId, Google.Apis.Drive.v3.Data.File file)
    {
        // The list is created on first use, so a parent with no changed children has no key and
        // GetChildren falls back to an empty list.
        if (!_childrenByParent.TryGetValue(parentId, out var children))
            _childrenByParent[parentId] = children = [];

        // The same file added twice under one parent is kept twice; nothing here removes
        // duplicates.
        children.Add(file);
    }

    /// <summary>
    /// Returns the direct children of the given folder ID.
    /// Returns an empty list if the folder has no known children.
    /// </summary>
    /// <param name="folderId">The folder ID</param>
    /// <returns>The direct children</returns>
    public IReadOnlyList<Google.Apis.Drive.v3.Data.File> GetChildren(string folderId)
        => _childrenByParent.TryGetValue(folderId, out var children) ? children : [];


    /// <summary>
    /// Creates a source provider entry for the given Drive file based on its MIME type.
    /// </summary>
    /// <param name="provider">The source provider</param>
    /// <param name="stateKey">The state key</param>
    /// <param name="userId">The user ID</param>
    /// <param name="userIsInactive">Whether the user is inactive</param>
    /// <param name="driveService">The Drive service</param>
    /// <param name="file">The Drive file</param>
    /// <param name="parentPath">The parent path</param>
    /// <returns>The source provider entry</returns>
    public ISourceProviderEntry CreateEntry(SourceProvider provider, string stateKey, string userId, bool userIsInactive, DriveService driveService, Google.Apis.Drive.v3.Data.File file, string parentPath)
    {
        // Only folders branch on MovedFolders; any other MIME type, including Google documents,
        // becomes a file entry.
        if (GoogleMimeTypes.IsFolder(file.MimeType))
        {
            // A moved folder gets the full folder map so all its children are listed from there;
            // an unmoved folder gets this change set and lists only its changed children.
            if (!MovedFolders.Contains(file.Id))
                return new DriveFolderSourceEntry(
                    provider,
                    stateKey,
                    parentPath,
                    userId,
                    userIsInactive,
                    file.Name,
                    file.Id,
                    driveService,
                    this);
            else
                return new DriveFolderSourceEntry(
                    provider,
                    stateKey,
                    parentPath,
                    userId,
                    userIsInactive,
                    file.Name,
                    file.Id,
                    driveService,
                    Map);
        }
        else
            return new DriveFileSourceEntry(
                provider,
                stateKey,
                parentPath,
                file,
                userIsInactive,
                driveService);
    }
}
