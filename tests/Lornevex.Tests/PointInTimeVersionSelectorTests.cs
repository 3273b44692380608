/*
 * Checks that PointInTimeVersionSelector picks, per key, the newest version whose time is not
 * after a given moment, and drops keys whose pick is a delete marker. It also checks how a listing
 * under a prefix either folds deeper keys into one folder entry or returns every descendant. V
 * stamps each version a number of minutes after the fixed T0, so cut-off comparisons are plain
 * minute counts.
 */
using Lornevex.Library.Backend;
using Lornevex.Library.Common.IO;

namespace Lornevex.Tests;

public class PointInTimeVersionSelectorTests
{
    private static readonly DateTime T0 = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    private static ObjectVersion V(string key, string id, int minutes, long size = 1, bool deleted = false, string storage = "STANDARD")
        => new(key, id, T0.AddMinutes(minutes), deleted, size, storage);

    [Fact]
    public async Task NewestVersionNotAfterTheMomentWinsAndDeleteMarkersHide()
    {
        ObjectVersion[] versions =
        [
            V("a", "a3", 30), V("a", "a2", 20), V("a", "a1", 10),
            V("b", "b2", 15, deleted: true), V("b", "b1", 5),
            V("c", "c1", 40),
        ];

        // At minute 25, a3 (30) is too new, so a2 (20) wins. b's newest eligible version is b2
        // (15), a delete marker, so b is hidden. c1 (40) is after the moment, so only a2 remains.
        var picked = await PointInTimeVersionSelector.SelectCurrentAt(versions.ToAsyncEnumerable(), T0.AddMinutes(25), CancellationToken.None).ToListAsync();

        Assert.Equal(["a2"], picked.Select(v => v.VersionId));
    }

    [Fact]
    public async Task NonRecursiveListingYieldsEachChildFolderOnce()
    {
        ObjectVersion[] versions =
        [
            V("p/", "dir", 1, size: 0),
            V("p/d/x", "x1", 1), V("p/d/y", "y1", 1),
            V("p/f", "f1", 1, size: 42, storage: "GLACIER"),
            V("q/f", "q1", 1),
        ];

        // The prefix's own "p/" key is not an entry, and q/f lies outside the prefix. The
        // predicate marks GLACIER storage as archived.
        var entries = await PointInTimeVersionSelector.SelectEntriesAt(versions.ToAsyncEnumerable(), "p/", false, T0.AddMinutes(5), s => s == "GLACIER", CancellationToken.None).ToListAsync();

        Assert.Equal(2, entries.Count);
        var folder = (FileEntry)entries[0].Entry;
        // The folder stands for both p/d/x and p/d/y, yet appears once, with size -1 and an empty
        // version id.
        Assert.Equal(("d/", true, -1L, ""), (folder.Name, folder.IsFolder, folder.Size, entries[0].VersionId));
        var file = (FileEntry)entries[1].Entry;
        Assert.Equal(("f", false, 42L, true, "f1"), (file.Name, file.IsFolder, file.Size, file.IsArchived, entries[1].VersionId));

        var recursive = await PointInTimeVersionSelector.SelectEntriesAt(versions.ToAsyncEnumerable(), "p/", true, T0.AddMinutes(5), _ => false, CancellationToken.None).ToListAsync();
        // A recursive listing names every descendant relative to the prefix, with no folder
        // entries.
        Assert.Equal(["d/x", "d/y", "f"], recursive.Select(e => e.Entry.Name));
    }
}
