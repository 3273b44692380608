using System.Runtime.CompilerServices;
using Lornevex.Library.Common.IO;
using Lornevex.Library.Interface;
using Lornevex.Library.Logging;
using Lornevex.Library.SourceProvider.ChangeTracking;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;

namespace Lornevex.Proprietary.GoogleWorkspace.SourceItems;

/// <summary>
/// A Drive tree exposed under its parent in the listing, either a user's My Drive or a shared drive
/// </summary>
internal class DriveTreeSourceEntry : MetaEntryBase
{
    /// <summary>
    /// The log tag for this class
    /// </summary>
    private static readonly string LOGTAG = Log.LogTagFromType<DriveTreeSourceEntry>();

    /// <summary>
    /// The maximum number of changes to request for one page, https://developers.google.com/workspace/drive/api/v3/reference/changes/list
    /// </summary>
    private const int CHANGES_PAGE_SIZE = 1000;

    /// <summary>
    /// Only the fields that are used to update the stored tree are requested, https://developers.google.com/workspace/drive/api/v3/reference/changes#resource
    /// </summary>
    private const string CHANGE_FIELDS = "nextPageToken, newStartPageToken, changes(fileId, removed, changeType, driveId, file(id, name, mimeType, createdTime, modifiedTime, size, description, parents, trashed, driveId, capabilities(canDownload, canReadRevisions)))";

    /// <summary>
    /// A change set that was read from the Google Drive change stream and mapped onto the stored tree
    /// </summary>
    /// <param name="Changes">The updated tree</param>
    /// <param name="Roots">The items that are listed at the top level of the drive</param>
    /// <param name="NewToken">The token to start the next read from</param>
    private sealed record IncrementalPlan(
        DriveChangeSet Changes,
        List<(Google.Apis.Drive.v3.Data.File File, string ParentPath)> Roots,
        string NewToken
    );

    /// <summary>
    /// The key the stored state of the drive is kept under, encodes the identity of the user that reads the drive and the kind of the drive
    /// </summary>
    private string StateKey =>
        driveId == null
            ? ChangeTrackingKeys.MyDrive(changeProvider.ChangeTrackingUserScope(userKey ?? throw new InvalidOperationException("My Drive is listed without a user")))
            : ChangeTrackingKeys.SharedDrive(userKey == null ? changeProvider.ChangeTrackingSharedDriveScope(driveId) : changeProvider.ChangeTrackingUserScope(userKey), driveId);

    /// <summary>
    /// The drive's name as it is reported in log messages, shared drives that are reached through a user are phrased as seen through that user
    /// </summary>
    private string DriveName =>
        driveId == null
            ? "My Drive of " + userKey
            : userKey == null
                ? driveId
                : driveId + " (through " + userKey + ")";

    private SourceProvider changeProvider;
    private string? userKey;
    private bool isFromRootFolder;
    private string name;
    private string id;
    private string? driveId;
    private DriveService driveService;

    public DriveTreeSourceEntry(SourceProvider changeProvider, string? userKey, bool isFromRootFolder, string pathPrefix, string name, string id, string? driveId, DriveService driveService)
        : this(SourceItemPathHelper.Normalize(Util.AppendDirSeparator(SystemIO.IO_OS.PathCombine(pathPrefix, userKey == null
            ? name
            : Uri.EscapeDataString(userKey) + "/" + name))), changeProvider, userKey, isFromRootFolder, name, id, driveId, driveService)
    {
    }

    private DriveTreeSourceEntry(string normalizedPath, SourceProvider changeProvider, string? userKey, bool isFromRootFolder, string name, string id, string? driveId, DriveService driveService)
        : base(normalizedPath, OsPathSelectionNormalizer.Normalize(name), Util.AppendDirSeparator(normalizedPath).GetHashCode())
    {
        this.changeProvider = changeProvider;
        this.userKey = userKey;
        this.isFromRootFolder = isFromRootFolder;
        this.name = name;
        this.id = id;
        this.driveId = driveId;
        this.driveService = driveService;
    }

    /// <summary>
    /// On the incremental path only the changed top-level items are yielded; every other item is
    /// left to the tracker as unchanged. If the stored state is missing, unreadable or dropped
    /// while reading changes, the drive is listed in full from a fresh token and root. Cancelling
    /// or failing before the end leaves stateComplete false, so the state is marked failed.
    /// </summary>
    public override async IAsyncEnumerable<ISourceProviderEntry> Enumerate([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // A token that has been expired by the server or has been broken by something can only be recovered from by reading the drive from the start again, in which case
        // the listing also has to re-examine everything under the drive
        if (changeProvider.DriveDeltaActive)
        {
            FolderMap? map = null;
            if (changeProvider.ChangeTracker.GetState(StateKey) is { } serializedState)
            {
                map = FolderMap.Deserialize(serializedState);
                if (map == null)
                {
                    Log.WriteWarningMessage(LOGTAG, "DriveStateUnreadable", null, Strings.DriveStateUnreadable(DriveName));
                    changeProvider.ChangeTracker.MarkLoadedStateInvalid(StateKey);
                }
            }

            var stateComplete = false;
            try
            {
                if (map != null)
                {
                    changeProvider.ChangeTracker.MarkIncremental(Path);
                    // A null plan means the stored state was already marked invalid, so control
                    // falls through to the full listing below.
                    var plan = await TryReadChangesAsync(map, StateKey, cancellationToken).ConfigureAwait(false);
                    if (plan != null)
                    {
                        // The token is set on the map only after every page has been read, so a
                        // run that stops midway never stores a token that skips changes.
                        var updatedMap = plan.Changes.Map;
                        updatedMap.Token = plan.NewToken;
                        // The state is serialized lazily, so the map the folder entries keep
                        // filling during the listing is captured as it ends up.
                        changeProvider.ChangeTracker.SetState(StateKey, () => updatedMap.Serialize());

                        foreach (var (file, parentPath) in plan.Roots)
                        {
                            if (cancellationToken.IsCancellationRequested)
                            {
                                yield break;
                            }

                            yield return plan.Changes.CreateEntry(changeProvider, StateKey, userKey, isFromRootFolder, driveService, file, parentPath);
                        }

                        // This is set only after the last root is yielded; a consumer that stops
                        // early leaves the state marked failed.
                        stateComplete = true;
                        yield break;
                    }

                    // The incremental attempt was abandoned after the subtree was marked
                    // incremental, so the whole subtree must be examined again by the full
                    // listing.
                    changeProvider.ChangeTracker.MarkExaminedSubtree(Path);
                }

                // The start token is taken before the listing, so changes made while the listing
                // runs are read again on the next run rather than lost.
                var startToken = await GetStartPageTokenAsync(cancellationToken).ConfigureAwait(false);
                var rootId = await GetRootIdAsync(cancellationToken).ConfigureAwait(false);
                var freshMap = new FolderMap
                {
                    Token = startToken,
                    RootId = rootId
                };
                // The method group defers serialization until the state is written, after the
                // folders found during the listing have been added to the map.
                changeProvider.ChangeTracker.SetState(StateKey, freshMap.Serialize);
                await foreach (var entry in EnumerateChildrenAsync(freshMap, StateKey, cancellationToken).ConfigureAwait(false))
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        yield break;
                    }

                    yield return entry;
                }

                stateComplete = true;
            }
            finally
            {
                if (!stateComplete)
                {
                    // Otherwise the listing of an unfinished drive would be stored as if it were complete
                    changeProvider.ChangeTracker.MarkStateFailed(StateKey);
                }
            }

            yield break;
        }

        // Without delta tracking there is no map or state key, so every item is reported as new.
        await foreach (var entry in EnumerateChildrenAsync(null, null, cancellationToken).ConfigureAwait(false))
        {
            yield return entry;
        }
    }

    /// <summary>
    /// Enumerates the children that are listed directly under this drive through the map
    /// </summary>
    /// <param name="map">The paths of the items that are already known, or null if they are gathered during the listing</param>
    /// <param name="stateKey">The state key, or null when every item is reported as new</param>
    private async IAsyncEnumerable<ISourceProviderEntry> EnumerateChildrenAsync(FolderMap? map, string? stateKey, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var children = changeProvider.ChangeTracker.ListWithFailureTrackingAsync(stateKey, DriveFolderSourceEntry.ListChildrenAsync(driveService, id, cancellationToken), cancellationToken);
        await foreach (var child in children.ConfigureAwait(false))
        {
            if (cancellationToken.IsCancellationRequested)
                break;

            if (GoogleMimeTypes.IsFolder(child.MimeType))
            {
                // Only folders directly below the root are registered here; deeper folders are
                // added by the folder entries that receive the same map.
                if (map?.RootId != null)
                    map.SetParent(child.Id, map.RootId);
                yield return new DriveFolderSourceEntry(changeProvider, stateKey, Path, userKey, isFromRootFolder, child.Name, child.Id, driveService, map);
            }
            else
            {
                yield return new DriveFileSourceEntry(changeProvider, stateKey, Path, child, isFromRootFolder, driveService);
            }
        }
    }

    /// <summary>
    /// Gets the token from which the incremental reads start, https://developers.google.com/workspace/drive/api/v3/reference/changes/getStartPageToken
    /// </summary>
    private async Task<string> GetStartPageTokenAsync(CancellationToken cancellationToken)
    {
        var request = driveService.Changes.GetStartPageToken();
        request.SupportsAllDrives = true;
        if (driveId != null)
            request.DriveId = driveId;

        var token = await request.ExecuteAsync(cancellationToken).ConfigureAwait(false);
        return !string.IsNullOrWhiteSpace(token.StartPageTokenValue)
            ? token.StartPageTokenValue
            : throw new UserInformationException(Strings.DriveChangesTokenMissing(DriveName), "DriveStartPageTokenMissing");
    }

    /// <summary>
    /// Gets the id of the folder that is the root of the tree, https://developers.google.com/workspace/drive/api/v3/reference/files/get
    /// </summary>
    private async Task<string> GetRootIdAsync(CancellationToken cancellationToken)
    {
        // The id of a shared drive is the id of its root folder
        if (driveId != null)
            return driveId;

        var request = driveService.Files.Get(id);
        request.Fields = "id";
        var root = await request.ExecuteAsync(cancellationToken).ConfigureAwait(false);
        return !string.IsNullOrWhiteSpace(root.Id)
            ? root.Id
            : throw new UserInformationException("The root folder of " + DriveName + " has no id", "DriveRootWithoutId");
    }

    /// <summary>
    /// Reads the changes that have happened after the token that is stored for the map, returns null if the stored state was dropped so the drive has to be read from the start again
    /// </summary>
    private async Task<IncrementalPlan?> TryReadChangesAsync(FolderMap map, string stateKey, CancellationToken cancellationToken)
    {
        var tracker = changeProvider.ChangeTracker;
        // A readable state without a token cannot be resumed, and it is reported instead of being
        // silently rebuilt.
        var pageToken = map.Token ?? throw new UserInformationException("The stored change tracking state of " + DriveName + " has no token", "DriveStateWithoutToken");
        // The ids only need to key the collection, the reading order does not matter as the changes are applied to the map as they arrive
        var items = new Dictionary<string, Change>(StringComparer.Ordinal);
        // Only the last page of a read carries newStartPageToken, so the value stays null until
        // the stream has been read to its end.
        string? newToken = null;

        try
        {
            do
            {
                cancellationToken.ThrowIfCancellationRequested();

                var request = driveService.Changes.List(pageToken);
                request.PageSize = CHANGES_PAGE_SIZE;
                request.IncludeRemoved = true;
                // The scope differs by drive kind: a shared drive reads its own stream with
                // all-drive items allowed, while My Drive is limited to itself.
                request.Spaces = "drive";
                request.SupportsAllDrives = true;
                request.Fields = CHANGE_FIELDS;
                if (driveId != null)
                {
                    request.DriveId = driveId;
                    request.IncludeItemsFromAllDrives = true;
                }
                else
                {
                    request.RestrictToMyDrive = true;
                }

                var page = await request.ExecuteAsync(cancellationToken).ConfigureAwait(false);
                foreach (var change in page.Changes ?? [])
                {
                    // https://developers.google.com/workspace/drive/api/v3/reference/changes#resource, a change to a shared drive itself is used to detect a removed drive
                    if (string.IsNullOrEmpty(change.FileId) || string.Equals(change.ChangeType, "drive", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // A file that changes more than once keeps only its latest change, which
                    // reflects its current state.
                    items[change.FileId] = change;

                    // Past the limit, applying the changes one by one is treated as no cheaper
                    // than a full listing. For example, with a limit of 50000, the 50001st
                    // distinct id drops the state.
                    if (items.Count > changeProvider.Options.DriveDeltaMaxItems)
                    {
                        Log.WriteInformationMessage(LOGTAG, "DriveChangesTooMany", Strings.DriveChangesTooMany(DriveName, changeProvider.Options.DriveDeltaMaxItems));
                        tracker.MarkLoadedStateInvalid(stateKey);
                        return null;
                    }
                }

                if (!string.IsNullOrWhiteSpace(page.NewStartPageToken))
                    newToken = page.NewStartPageToken;

                pageToken = page.NextPageToken;
            }
            while (!string.IsNullOrEmpty(pageToken));
        }
        catch (Exception ex) when (GoogleServiceErrors.IsDriveChangesTokenRejected(ex))
        {
            // The cast holds because the filter has already classified the exception as a Drive
            // API error.
            Log.WriteInformationMessage(LOGTAG, "DriveChangesTokenRejected", Strings.DriveChangesTokenRejected(DriveName, (int)((Google.GoogleApiException)ex).HttpStatusCode));
            tracker.MarkLoadedStateInvalid(stateKey);
            return null;
        }

        // A stream that ends without a new start token cannot be resumed, and it is reported
        // rather than stored without a token.
        if (newToken == null)
        {
            throw new UserInformationException(Strings.DriveChangesTokenMissing(DriveName), "DriveChangesTokenMissing");
        }

        try
        {
            return await ArrangeChangesAsync(items, map, newToken, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.WriteWarningMessage(LOGTAG, "DriveChangesArrangeFailed", ex, Strings.DriveChangesArrangeFailed(DriveName));
            tracker.MarkLoadedStateInvalid(stateKey);
            return null;
        }
    }

    /// <summary>
    /// Gets a value indicating whether a change removes the file at the place it was stored from
    /// </summary>
    private bool IsRemoved(Change change)
    {
        // A file that is now reported as part of another drive is treated as removed from this one
        return change.Removed == true
            || change.File == null
            || change.File.Trashed == true
            || (driveId == null && !string.IsNullOrEmpty(change.File.DriveId))
            || (driveId != null && !string.IsNullOrEmpty(change.File.DriveId) && !string.Equals(change.File.DriveId, driveId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Picks the parent that defines the place of a changed file, either one that is already known to the map or the first one the file reports
    /// </summary>
    private static string? PickParent(Google.Apis.Drive.v3.Data.File file, FolderMap map)
    {
        // Empty parent ids are dropped before counting, so a list holding only empty strings is
        // treated as having no parent.
        var parents = (file.Parents ?? []).Where(p => !string.IsNullOrEmpty(p)).ToList();
        if (parents.Count == 0)
        {
            return null;
        }

        if (parents.Count == 1)
        {
            return parents[0];
        }

        // With several parents, a known one is preferred so that the item stays under a folder the
        // map can already resolve.
        return parents.FirstOrDefault(p => p == map.RootId || map.Contains(p)) ?? parents[0];
    }

    /// <summary>
    /// Applies the reported changes to the map and picks the items that are listed at the top level of the drive
    /// </summary>
    private async Task<IncrementalPlan?> ArrangeChangesAsync(Dictionary<string, Change> items, FolderMap map, string newToken, CancellationToken cancellationToken)
    {
        var tracker = changeProvider.ChangeTracker;
        var rootId = map.RootId ?? throw new UserInformationException("The stored folder map of " + DriveName + " has no root", "DriveFolderMapWithoutRoot");
        var changes = new DriveChangeSet(map);
        // The root itself is never applied as a change, since its place is the drive's path.
        var changed = items.Values.Where(x => x.FileId != rootId).ToList();
        var files = changed.Where(x => !IsRemoved(x)).Select(x => x.File).ToList();

        // Removals are applied before the folders are placed, so a parent chain never passes
        // through a folder that is gone.
        foreach (var change in changed.Where(IsRemoved))
        {
            tracker.MarkIdSubtreeExamined(Path, change.FileId);
            map.Remove(change.FileId);
        }

        // Folders are resolved first so the files below them are counted against the moved ones
        foreach (var folder in files.Where(x => GoogleMimeTypes.IsFolder(x.MimeType)))
        {
            tracker.MarkIdTouched(Path, folder.Id);

            var parentId = PickParent(folder, map);
            if (parentId == null)
            {
                Log.WriteVerboseMessage(LOGTAG, "DriveChangeWithoutParent", "The changes of {0} report folder {1} without a parent, skipping it", DriveName, folder.Id);
                continue;
            }

            // A new folder counts as moved too, because none of its contents were ever listed and
            // its whole subtree must be enumerated.
            if (!map.TryGetParent(folder.Id, out var oldParentId) || !string.Equals(oldParentId, parentId, StringComparison.Ordinal))
            {
                changes.MovedFolders.Add(folder.Id);
                tracker.MarkIdSubtreeExamined(Path, folder.Id);
            }

            map.SetParent(folder.Id, parentId);
        }

        // Changed files only need their own entry examined, not a subtree.
        foreach (var file in files.Where(x => !GoogleMimeTypes.IsFolder(x.MimeType)))
        {
            tracker.MarkIdSubtreeExamined(Path, file.Id);
        }

        // Drops the folders that can no longer be reached from the root
        var pruned = map.PruneUnreachable();
        if (pruned > 0)
        {
            Log.WriteVerboseMessage(LOGTAG, "DriveFolderMapPruned", "Dropped {0} folders below removed folders from the folder map of {1}", pruned, DriveName);
        }

        // The items whose parent is not one of the reported folders are listed at the top level
        var roots = new List<(Google.Apis.Drive.v3.Data.File, string)>();
        var paths = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [rootId] = Path
        };
        // The results are shared across all files of one read, so a long parent chain is walked
        // only once.
        var visited = new Dictionary<string, bool>(StringComparer.Ordinal);
        var unterminated = 0;

        foreach (var file in files)
        {
            var parentId = PickParent(file, map);

            // A change below a moved folder is skipped, it shows up again when the moved folder is enumerated
            if (parentId == null || await ChainCrossesMovedFolderAsync(parentId, map, changes.MovedFolders, visited, cancellationToken).ConfigureAwait(false))
            {
            }
            else if (items.TryGetValue(parentId, out var parentChange) && !IsRemoved(parentChange) && GoogleMimeTypes.IsFolder(parentChange.File.MimeType) && parentId != rootId)
            {
                changes.Add(parentId, file);
            }
            else
            {
                var parentPath = await ResolveFolderPathAsync(parentId, map, paths, cancellationToken).ConfigureAwait(false);
                if (parentPath == null)
                {
                    // The item resolves to no path under this drive's root, so it is counted as
                    // having left the drive and is forgotten.
                    unterminated++;
                    map.Remove(file.Id);
                }
                else
                {
                    roots.Add((file, parentPath));
                }
            }
        }

        Log.WriteVerboseMessage(LOGTAG, "DriveChangesRead", "The changes of {0} reported {1} items, of which {2} are listed at the top level, {3} folders were moved and {4} items left the drive", DriveName, changed.Count, roots.Count, changes.MovedFolders.Count, unterminated);
        return new IncrementalPlan(changes, roots, newToken);
    }

    /// <summary>
    /// Gets a value indicating whether the place of a folder goes through a folder whose whole subtree was moved with it, in which case the changes inside it are reported
    /// again while the branch that went under it is enumerated
    /// </summary>
    private async Task<bool> ChainCrossesMovedFolderAsync(string folderId, FolderMap map, HashSet<string> movedFolders, Dictionary<string, bool> cache, CancellationToken cancellationToken)
    {
        if (movedFolders.Count == 0)
        {
            return false;
        }

        var chain = new List<string>();
        var current = folderId;
        var result = false;

        // The walk stops at 1024 steps so that a cycle in the map cannot loop forever; a chain cut
        // off this way is cached as not crossing.
        while (current != null && current != map.RootId && chain.Count < 1024)
        {
            if (cache.TryGetValue(current, out var crosses))
            {
                result = crosses;
                break;
            }

            if (movedFolders.Contains(current))
            {
                result = true;
                break;
            }

            chain.Add(current);
            current = await GetParentAsync(current, map, cancellationToken).ConfigureAwait(false);
        }

        foreach (var folder in chain)
        {
            cache[folder] = result;
        }

        return result;
    }

    /// <summary>
    /// Builds the path of a folder from its parent chain, either from the paths that were resolved during the same incremental read or from the stored place of each folder
    /// </summary>
    /// <returns>The path, or null if the folder is not below the drive's root</returns>
    private async Task<string?> ResolveFolderPathAsync(string folderId, FolderMap map, Dictionary<string, string> cache, CancellationToken cancellationToken)
    {
        if (cache.TryGetValue(folderId, out var cached))
        {
            return cached;
        }

        // Walks up the chain until something that has a known path, collecting the ids on the way
        var chain = new List<string>();
        var current = folderId;
        while (!cache.TryGetValue(current, out cached))
        {
            // Unlike the check for moved folders, a cycle or an overly deep chain here is an
            // error, since no path can be built for it.
            if (chain.Count > 1024 || chain.Contains(current))
            {
                throw new UserInformationException("The folder map of " + DriveName + " has a cycle at folder " + current, "DriveFolderMapCycle");
            }

            chain.Add(current);

            var parentId = await GetParentAsync(current, map, cancellationToken).ConfigureAwait(false);
            if (parentId == null)
            {
                // Reaching a root that is not the drive's root means the folder is outside of the subtree that is stored here
                Log.WriteVerboseMessage(LOGTAG, "DriveChangeOutsideTree", "Folder {0} of {1} is not below the root of the drive, dropping what is below it", current, DriveName);
                // Every folder on the chain is removed, so later reads do not resolve them under
                // this drive again.
                foreach (var id in chain)
                {
                    map.Remove(id);
                }
                return null;
            }

            current = parentId;
        }

        // Builds the paths back down the chain and stores each of them
        for (var i = chain.Count - 1; i >= 0; i--)
        {
            // Path segments are built from folder ids, not names.
            cached = Util.AppendDirSeparator(SystemIO.IO_OS.PathCombine(cached, chain[i]));
            cache[chain[i]] = cached;
        }

        return cached;
    }

    /// <summary>
    /// Gets the parent of an item, from the map or looked up if the map does not hold it
    /// </summary>
    private async Task<string?> GetParentAsync(string folderId, FolderMap map, CancellationToken cancellationToken)
    {
        if (map.TryGetParent(folderId, out var parentId))
        {
            return parentId;
        }

        // A folder that is trashed or is in another drive is reported as outside of the place it is looked under
        Log.WriteVerboseMessage(LOGTAG, "DriveFolderMapMiss", "Folder {0} of {1} is not in the stored folder map, looking it up", folderId, DriveName);

        var request = driveService.Files.Get(folderId);
        request.Fields = "id, parents, driveId, trashed";
        request.SupportsAllDrives = true;
        var file = await request.ExecuteAsync(cancellationToken).ConfigureAwait(false);

        // The same drive-membership test as IsRemoved is applied here to the looked-up folder.
        if (file.Trashed == true || (driveId == null && !string.IsNullOrEmpty(file.DriveId)) || (driveId != null && !string.IsNullOrEmpty(file.DriveId) && !string.Equals(file.DriveId, driveId, StringComparison.Ordinal)))
        {
            return null;
        }

        var parent = PickParent(file, map);
        if (parent == null)
        {
            return null;
        }

        // A lookup that succeeds is stored in the map, so the folder is not looked up again and
        // its parent persists with the state.
        map.SetParent(folderId, parent);
        return parent;
    }

    /// <summary>
    /// Gets the metadata of the item as it is defined by the source provider
    /// </summary>
    public override Task<Dictionary<string, string?>> GetMinorMetadata(CancellationToken cancellationToken)
    {
        // Entries with a null or empty value are left out, so a shared drive listed without a user
        // has no UserId key.
        var r = new Dictionary<string, string?>() {
            { "gsuite:v", "1" },
            { "gsuite:Type", SourceItemType.DriveFolder.ToString() },
            { "gsuite:Name", name },
            { "gsuite:Id", id },
            { "gsuite:UserId", userKey }
        }.Where(kv => !string.IsNullOrEmpty(kv.Value)).ToDictionary(kv => kv.Key, kv => kv.Value);

        return Task.FromResult(r);
    }
}
