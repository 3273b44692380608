using System.Runtime.CompilerServices;
using Lornevex.Library.Interface;

namespace Lornevex.Proprietary.GoogleWorkspace.SourceItems;

/// <summary>
/// A folder entry representing a Google Workspace organizational unit. Its children are the
/// child organizational units, followed by the users and shared drives assigned to the unit
/// that the license covers.
/// </summary>
internal partial class OrganizationalUnitFolderSourceEntry : MetaEntryBase
{
    /// <summary>The source provider. Not null.</summary>
    private readonly SourceProvider _provider;
    // The top folder path specified in Lornevex's source path.
    private readonly string _seatRootPath;
    // The OU node this folder represents in the tree.
    private readonly OrgUnitNode _node;

    /// <summary>
    /// Enumerates child OU entries, followed by users and shared drives.
    /// </summary>
    public override IAsyncEnumerable<ISourceProviderEntry> Enumerate(CancellationToken cancellationToken)
        => EnumerateNode(_provider, Path, _seatRootPath, _node, cancellationToken);

    /// <summary>
    /// Enumerates an OU node's child units, users and shared drives.
    /// </summary>
    public static async IAsyncEnumerable<ISourceProviderEntry> EnumerateNode(
        SourceProvider provider,
        string path,
        string seatRootPath,
        OrgUnitNode node,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Child units come first, so folders appear before members in the listing.
        foreach (var child in node.Children)
        {
            // Cancellation ends the listing quietly instead of throwing, so callers get a
            // truncated result.
            if (cancellationToken.IsCancellationRequested)
            {
                yield break;
            }
            yield return new OrganizationalUnitFolderSourceEntry(provider, path, seatRootPath, child);
        }

        foreach (var user in node.Users)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                yield break;
            }

            // Skip users not covered by the license.
            if (!provider.LicenseApprovedForEntry(seatRootPath, GoogleRootType.Users, user.Id, false, SourceProvider.UserCountsAsSeat(user)))
            {
                continue;
            }

            // The scope includes the unit id, so a user who moves units starts a separate
            // change-tracking history.
            yield return new UserSourceEntry(provider, path, seatRootPath, user, node.ChangeTrackingUserScope(user.PrimaryEmail!));
        }

        // Only create the Drive service when there are shared drives to enumerate.
        if (node.SharedDrives.Count > 0)
        {
            // One Drive service is shared by every shared-drive entry of this unit.
            var driveService = provider.ApiHelper.GetDriveService();

            foreach (var drive in node.SharedDrives)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    yield break;
                }

                // Skip shared drives not covered by the license.
                if (!provider.LicenseApprovedForEntry(seatRootPath, GoogleRootType.SharedDrives, drive.Id, false))
                {
                    continue;
                }

                // The scope depends only on the unit, so all drives in a unit share the same
                // suffix.
                yield return new SharedDriveSourceEntry(provider, path, seatRootPath, null, false, drive, driveService, node.ChangeTrackingSharedDriveScope());
            }
        }

        // Awaiting a completed task lets this method stay async, as the IAsyncEnumerable iterator
        // needs, without real asynchronous work.
        await Task.CompletedTask.ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public override Task<Dictionary<string, string>> GetMinorMetadata(CancellationToken cancellationToken)
        => Task.FromResult(new Dictionary<string, string> {
                { "gsuite:v", "1" },
                { "gsuite:Type", SourceItemType.OrganizationalUnitFolder.ToString() },
                { "gsuite:Name", _node.Name },
                { "gsuite:Id", _node.Id },
                { "gsuite:OrgUnitPath", _node.OrgUnitPath }
            }
            .Where(kv => !string.IsNullOrEmpty(kv.Value))
            .ToDictionary(kv => kv.Key, kv => kv.Value));
}
