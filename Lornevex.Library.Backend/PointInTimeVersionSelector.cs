using Lornevex.Library.Common.IO;
using Lornevex.Library.Interface;

namespace Lornevex.Library.Backend;

internal static class PointInTimeVersionSelector
{
    /// <summary>
    /// Expects versions grouped by key and, within a key, newest first; it takes the first version
    /// of each key not later than atUtc, and that order is what makes it the one current at that
    /// time.
    /// </summary>
    public static async IAsyncEnumerable<ObjectVersion> SelectCurrentAt(IAsyncEnumerable<ObjectVersion> versions, DateTime atUtc, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        string? currentKey = null;
        bool pickedForCurrentKey = false;

        await foreach (var version in versions.WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            if (version.Key != currentKey)
            {
                currentKey = version.Key;
                pickedForCurrentKey = false;
            }

            // Later versions of an already picked key are skipped, and a key whose versions all
            // come after atUtc yields nothing.
            if (pickedForCurrentKey || version.LastModifiedUtc > atUtc)
                continue;

            // A delete marker still counts as the pick, so older versions stay hidden and the key
            // is left out.
            pickedForCurrentKey = true;

            if (version.IsDeleteMarker)
                continue;

            yield return version;
        }
    }

    public static async IAsyncEnumerable<(IFileEntry Entry, string VersionId)> SelectEntriesAt(IAsyncEnumerable<ObjectVersion> versions, string prefix, bool recursive, DateTime atUtc, Func<string, bool> isArchived, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var seenCommonPrefixes = new HashSet<string>();

        await foreach (var version in SelectCurrentAt(versions, atUtc, cancellationToken).ConfigureAwait(false))
        {
            if (!version.Key.StartsWith(prefix))
                continue;

            var remainder = version.Key.Substring(prefix.Length);
            // Skips the folder marker equal to the prefix itself, e.g. prefix "docs/" with key
            // "docs/".
            if (remainder.Length == 0 && version.Key.EndsWith("/"))
                continue;

            if (!recursive)
            {
                var slashIndex = remainder.IndexOf('/');
                if (slashIndex >= 0)
                {
                    // Deeper keys fold into one entry per first-level child, e.g. remainder
                    // "a/b.txt" gives "a/", emitted once thanks to the set.
                    var childPrefix = remainder.Substring(0, slashIndex + 1);
                    if (!seenCommonPrefixes.Add(childPrefix))
                        continue;

                    // Folder entries get size -1, zero timestamps and an empty version id.
                    yield return (new FileEntry(childPrefix, -1, new DateTime(0), new DateTime(0), false, false) { IsFolder = true }, string.Empty);
                    continue;
                }
            }

            // The name is relative to the prefix, and the storage class decides the archived flag.
            var entry = new FileEntry(remainder, version.Size, version.LastModifiedUtc, version.LastModifiedUtc, false, false)
            {
                IsFolder = version.Key.EndsWith("/"),
                IsArchived = isArchived(version.StorageClass)
            };
            yield return (entry, version.VersionId);
        }
    }
}
