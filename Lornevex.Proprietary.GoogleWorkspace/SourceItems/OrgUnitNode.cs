using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Admin.Directory.directory_v1;
using Drive = Google.Apis.Drive.v3.Data.Drive;
using Lornevex.Library.Interface;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Lornevex.Library.Logging;

namespace Lornevex.Proprietary.GoogleWorkspace.SourceItems;

/// <summary>
/// A node in the tree built from the Admin SDK org-unit listing. Holds the users and shared
/// drives that are directly under this OU; <see cref="OrganizationalUnitFolderSourceEntry"/>
/// expands them into full <see cref="ISourceProviderEntry"/> instances on demand, so the tree
/// itself is cheap to materialize.
/// </summary>
internal sealed record OrgUnitNode(string Id, string Name, string OrgUnitPath)
{
    /// <summary>
    /// The log tag for this class
    /// </summary>
    private static readonly string LOGTAG = Log.LogTagFromType<OrgUnitNode>();

    /// <summary>Child OUs, populated by <see cref="Build"/>.</summary>
    public List<OrgUnitNode> Children { get; } = [];
    /// <summary>Users assigned to this OU.</summary>
    public List<User> Users { get; } = [];
    /// <summary>Shared drives assigned to this OU.</summary>
    public List<Drive> SharedDrives { get; } = [];

    /// <summary>
    /// Returns the change-tracking scope for a user, qualified by this OU.
    /// </summary>
    public string ChangeTrackingUserScope(string userId)
        => userId + "|ou:" + Id;

    /// <summary>
    /// Returns the change-tracking scope suffix for a shared drive, qualified by this OU.
    /// </summary>
    public string ChangeTrackingSharedDriveScope()
        => "|ou:" + Id;

    /// <summary>
    /// Org unit IDs may be returned with the "id:" prefix.
    /// </summary>
    private const string ID_PREFIX = "id:";

    /// <summary>
    /// Builds an OU tree rooted at a synthesized <c>/</c> node from a flat set of org units,
    /// assigning each user to the deepest existing OU node on its path and each shared drive
    /// to the OU with its org unit ID.
    /// </summary>
    /// <remarks>
    /// OU nodes are keyed by path; if two entries share a path, the first one is used. Shared
    /// drives are matched by OU id; if several OUs share an id, the first one is used. OUs whose
    /// parent is not found are attached to the nearest existing ancestor, ultimately the
    /// <c>/</c> node. Shared drives without a resolvable OU are attached to the <c>/</c> node.
    /// </remarks>
    public static OrgUnitNode Build(
        IEnumerable<OrgUnit> orgUnits,
        IEnumerable<User> users,
        IEnumerable<Drive> sharedDrives
    )
    {
        // The root's id is empty and it is excluded from byId, so no shared drive can match it by
        // id.
        var root = new OrgUnitNode(string.Empty, "/", "/");

        var byPath = new Dictionary<string, OrgUnitNode>(StringComparer.OrdinalIgnoreCase)
        {
            ["/"] = root
        };

        // Units without a path or id are dropped, so their members fall through to the nearest
        // ancestor that does exist.
        var orderedUnits = orgUnits
            .Where(x => !string.IsNullOrWhiteSpace(x.OrgUnitPath) && !string.IsNullOrWhiteSpace(x.OrgUnitId))
            .ToList();

        foreach (var ou in orderedUnits)
        {
            var id = StripIdPrefix(ou.OrgUnitId!);
            // TryAdd keeps the first unit for a duplicate path, compared case-insensitively; later
            // duplicates get no node and are skipped below.
            byPath.TryAdd(ou.OrgUnitPath!, new OrgUnitNode(id, ou.Name ?? id, ou.OrgUnitPath!));
        }

        // Parents are linked in a second pass so every node exists before lookup; in one pass, a
        // child listed before its parent would be attached too high.
        var linked = new HashSet<OrgUnitNode>(ReferenceEqualityComparer.Instance);
        foreach (var ou in orderedUnits)
        {
            // The root is skipped so a unit whose path is "/" is never added as a child of itself,
            // which would make the tree cyclic; a node is linked once, by the first unit of its path.
            if (!byPath.TryGetValue(ou.OrgUnitPath!, out var node) || ReferenceEquals(node, root) || !linked.Add(node))
            {
                continue;
            }
            // The parent path reported by the API is preferred; otherwise it is derived, e.g.
            // "/Sales/East" gives "/Sales".
            var parent = FindNearest(byPath, ou.ParentOrgUnitPath ?? ParentPath(ou.OrgUnitPath!));
            parent.Children.Add(node);
        }

        foreach (var user in users)
        {
            // A user with no path lands on the root.
            var path = string.IsNullOrWhiteSpace(user.OrgUnitPath) ? "/" : user.OrgUnitPath!;
            var home = FindNearest(byPath, path);
            // Path comparison is case-insensitive, matching byPath, so "/sales" finding "/Sales"
            // is not logged as missing.
            if (!string.Equals(home.OrgUnitPath, path, StringComparison.OrdinalIgnoreCase))
            {
                Log.WriteVerboseMessage(LOGTAG, "UserOrgUnitNotFound",
                    Strings.UserOrgUnitNotFound(user.PrimaryEmail!, path, home.OrgUnitPath));
            }
            home.Users.Add(user);
        }

        // Index into the tree without the synthetic root "/" node.
        var byId = byPath.Values
            .Where(x => !ReferenceEquals(x, root))
            .GroupBy(x => x.Id, StringComparer.Ordinal)
            .ToDictionary(x => x.Key, x => x.First(), StringComparer.Ordinal);

        foreach (var drive in sharedDrives)
        {
            var driveOuId = string.IsNullOrWhiteSpace(drive.OrgUnitId)
                ? null
                : StripIdPrefix(drive.OrgUnitId!);
            // Drives without an id, or with an id not in the tree, fall back to the root.
            if (driveOuId == null || !byId.TryGetValue(driveOuId, out var home))
            {
                // A shared drive without an OrgUnitId, or with one that is not in the tree,
                // is placed under the root.
                if (driveOuId != null)
                {
                    Log.WriteVerboseMessage(LOGTAG, "SharedDriveOrgUnitNotFound",
                        Strings.SharedDriveOrgUnitNotFound(drive.Name ?? drive.Id!, drive.OrgUnitId!));
                }
                home = root;
            }
            home.SharedDrives.Add(drive);
        }

        return root;
    }

    /// <summary>
    /// Removes the "id:" prefix from an org unit ID, if present.
    /// </summary>
    /// <param name="id">The org unit ID to process</param>
    /// <returns>The ID without the "id:" prefix, or the original ID if no prefix was present</returns>
    private static string StripIdPrefix(string id)
        => id.StartsWith(ID_PREFIX, StringComparison.Ordinal) ? id[ID_PREFIX.Length..] : id;

    /// <summary>
    /// Walks up the path until a matching OU exists. Since the synthetic "/" node is always
    /// present, this always terminates with a non-null result.
    /// </summary>
    /// <param name="byPath">The path → OU node map to look up.</param>
    /// <param name="path">The path of the member being classified.</param>
    /// <returns>The deepest ancestor (inclusive) whose path exists in <paramref name="byPath"/>.</returns>
    private static OrgUnitNode FindNearest(Dictionary<string, OrgUnitNode> byPath, string path)
    {
        var current = path;
        while (true)
        {
            if (byPath.TryGetValue(current, out var found))
            {
                return found;
            }
            // The empty-string check ends the walk for a path not starting with "/", whose
            // ParentPath already returns "/".
            if (current == "/" || string.IsNullOrEmpty(current))
            {
                return byPath["/"];
            }
            current = ParentPath(current);
        }
    }

    /// <summary>
    /// Returns the parent of an org unit path.
    /// </summary>
    /// <param name="path">The path to process.</param>
    /// <returns>The parent path, or "/" if this is a root-level path.</returns>
    private static string ParentPath(string path)
    {
        // Trailing slashes are trimmed first, so "/A/B/" gives "/A". A slash at index 0 means a
        // top-level unit, whose parent is "/".
        var slash = path.TrimEnd('/').LastIndexOf('/');
        // Only the trailing slash was trimmed for the search, so the slice also cuts at the right
        // place.
        return slash > 0 ? path[..slash] : "/";
    }
}
