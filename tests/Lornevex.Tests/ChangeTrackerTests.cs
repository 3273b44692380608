/*
 * Pins the behavior of ChangeTracker: state loaded from a previous run, new state set during this
 * run, and what Export writes back. A failed key keeps its loaded value, and consecutive failed
 * runs are counted under failures: and failed-items: keys. When the count reaches
 * MAX_CONSECUTIVE_FAILURES, the new value is accepted and the counters are dropped. Other tests
 * cover which paths count as enumerated after incremental and full-subtree marks, and what the
 * folder walk observer is told.
 */
using Lornevex.Library.SourceProvider.ChangeTracking;

namespace Lornevex.Tests;

public class ChangeTrackerTests
{
    /// <summary>
    /// Paths are built with the platform separator, so the same expectations hold on every
    /// platform.
    /// </summary>
    private static readonly char S = Path.DirectorySeparatorChar;

    private static ChangeTracker Loaded(Dictionary<string, string> state)
    {
        var tracker = new ChangeTracker();
        tracker.Load(state);
        return tracker;
    }

    [Fact]
    public void LoadedStateIsReadAndNewStateExported()
    {
        // An empty loaded value reads back as null, and the prefix lookup returns only the
        // matching loaded keys, in this order.
        var tracker = Loaded(new() { ["drive:a"] = "1", ["drive:b"] = "", ["mail:c"] = "7" });

        Assert.Equal("1", tracker.GetState("drive:a"));
        Assert.Null(tracker.GetState("drive:b"));
        Assert.Equal(["drive:a", "drive:b"], tracker.GetLoadedKeysWithPrefix("drive:"));

        var counter = 1;
        tracker.SetState("drive:a", "2");
        // The factory form is evaluated at Export rather than at SetState: counter is 5 by then,
        // so drive:n exports "5".
        tracker.SetState("drive:n", () => counter.ToString());
        counter = 5;

        var exported = tracker.Export();
        // Only keys set in this run are exported; drive:b and mail:c were loaded but never set, so
        // they are left out.
        Assert.Equal(2, exported.Count);
        Assert.Equal("2", exported["drive:a"]);
        Assert.Equal("5", exported["drive:n"]);
    }

    [Fact]
    public void InactiveTrackerKeepsNothing()
    {
        // Without Load the tracker is inactive: SetState is ignored and Export is empty.
        var tracker = new ChangeTracker();
        tracker.SetState("a", "1");
        Assert.Null(tracker.GetState("a"));
        Assert.Empty(tracker.Export());
    }

    [Fact]
    public void FailedKeyKeepsLoadedValueUntilTooManyFailures()
    {
        var tracker = Loaded(new() { ["a"] = "1" });
        tracker.SetState("a", "2");
        // The failed key exports its loaded value 1 rather than the new 2, with a failure count of
        // 1.
        tracker.MarkStateFailed("a");
        var first = tracker.Export();
        Assert.Equal("1", first["a"]);
        Assert.Equal("1", first["failures:a"]);

        var second = Loaded(new() { ["a"] = "1", ["failures:a"] = "1" });
        // A loaded count of 1 plus one more failure exports 2, so failures accumulate across runs
        // through the exported state.
        second.MarkStateFailed("a");
        Assert.Equal("2", second.Export()["failures:a"]);

        var third = Loaded(new() { ["a"] = "1", ["failures:a"] = (ChangeTracker.MAX_CONSECUTIVE_FAILURES - 1).ToString() });
        third.SetState("a", "2");
        // With MAX_CONSECUTIVE_FAILURES - 1 failures already loaded, one more failure resets the
        // key: it exports empty, the new value is not kept, and its counter is removed.
        third.MarkStateFailed("a");
        var reset = third.Export();
        Assert.Equal("", reset["a"]);
        Assert.False(reset.ContainsKey("failures:a"));
    }

    [Fact]
    public void InvalidatedOrUnloadedFailedKeyIsExportedEmpty()
    {
        var tracker = Loaded(new() { ["a"] = "1" });
        // An invalidated loaded value, or a key that was never loaded, has nothing to fall back
        // to. A failure therefore exports the key empty and keeps no counter.
        tracker.MarkLoadedStateInvalid("a");
        tracker.MarkStateFailed("a");
        tracker.MarkStateFailed("new");
        var exported = tracker.Export();
        Assert.Equal("", exported["a"]);
        Assert.Equal("", exported["new"]);
        Assert.False(exported.ContainsKey("failures:a"));
    }

    [Fact]
    public void SameFailedItemsAreGivenUpAfterConsecutiveRuns()
    {
        IReadOnlyDictionary<string, string> state = new Dictionary<string, string> { ["a"] = "1" };
        // Each run reloads the previous run's export. Below the limit, the old value 1 is kept and
        // the runs count in the failed-items record equals the run number.
        for (var run = 1; run < ChangeTracker.MAX_CONSECUTIVE_FAILURES; run++)
        {
            var tracker = Loaded(new(state));
            tracker.SetState("a", "2");
            tracker.MarkItemFailed("a", "/x/broken.txt");
            state = tracker.Export();
            Assert.Equal("1", state["a"]);
            Assert.Contains($"\"runs\":{run}", state["failed-items:a"]);
        }

        var last = Loaded(new(state));
        last.SetState("a", "2");
        // On the run that reaches the limit with the same item, the new value 2 is accepted and
        // both failure records are dropped.
        last.MarkItemFailed("a", "/x/broken.txt");
        var givenUp = last.Export();
        Assert.Equal("2", givenUp["a"]);
        Assert.False(givenUp.ContainsKey("failed-items:a"));
        Assert.False(givenUp.ContainsKey("failures:a"));
    }

    [Fact]
    public void NewFailedItemRestartsTheStreak()
    {
        var first = Loaded(new() { ["a"] = "1" });
        first.SetState("a", "2");
        first.MarkItemFailed("a", "/x/one");
        var state = new Dictionary<string, string>(first.Export());

        var second = Loaded(state);
        second.SetState("a", "2");
        // A different failed path starts the count again at 1 instead of continuing the streak.
        second.MarkItemFailed("a", "/x/two");
        Assert.Contains("\"runs\":1", second.Export()["failed-items:a"]);
    }

    [Fact]
    public void EnumeratedPathsFollowTheMarks()
    {
        var tracker = new ChangeTracker();
        // With no incremental marks, every path counts as enumerated and no folder counts as
        // incrementally enumerated.
        Assert.True(tracker.WasPathEnumerated($"{S}any"));
        Assert.False(tracker.IsIncrementallyEnumeratedFolder($"{S}any"));

        var root = $"{S}r{S}";
        tracker.MarkIncremental(root);
        // Under an incremental root, only marked entries count as enumerated: the id f1 itself,
        // the id d1 with everything below it, and the paths given to MarkExaminedSubtree and
        // MarkExamined.
        tracker.MarkIdTouched(root, "f1");
        tracker.MarkIdSubtreeExamined(root, "d1");
        tracker.MarkExaminedSubtree($"{S}r{S}full{S}");
        tracker.MarkExamined($"{S}r{S}self");

        Assert.True(tracker.WasPathEnumerated($"{S}r{S}f1"));
        // f2 was never touched under the incremental root, so it was not enumerated; paths outside
        // the root still count as enumerated.
        Assert.False(tracker.WasPathEnumerated($"{S}r{S}f2"));
        Assert.True(tracker.WasPathEnumerated($"{S}r{S}d1{S}deep{S}file"));
        Assert.True(tracker.WasPathEnumerated($"{S}r{S}full{S}deep{S}file"));
        Assert.True(tracker.WasPathEnumerated($"{S}r{S}self"));
        Assert.True(tracker.WasPathEnumerated($"{S}elsewhere{S}file"));

        // The incremental mark covers the root and its subfolders, except those inside a subtree
        // marked as fully examined.
        Assert.True(tracker.IsIncrementallyEnumeratedFolder($"{S}r"));
        Assert.True(tracker.IsIncrementallyEnumeratedFolder($"{S}r{S}sub"));
        Assert.False(tracker.IsIncrementallyEnumeratedFolder($"{S}r{S}full{S}sub"));
        Assert.False(tracker.IsIncrementallyEnumeratedFolder($"{S}elsewhere"));
    }

    [Fact]
    public void ObserverSeesIncrementalThenReset()
    {
        var tracker = new ChangeTracker();
        var seen = new List<(string, FolderWalkMode)>();
        tracker.SetFolderWalkObserver((path, mode) => seen.Add((path, mode)));

        var folder = $"{S}r{S}";
        // Repeated marks notify only when a folder's mode changes: one Incremental, then one Reset
        // for the full-subtree mark. A folder that was never incremental produces no notification.
        tracker.MarkIncremental(folder);
        tracker.MarkIncremental(folder);
        tracker.MarkExaminedSubtree(folder);
        tracker.MarkExaminedSubtree(folder);
        tracker.MarkExaminedSubtree($"{S}other{S}");

        Assert.Equal([(folder, FolderWalkMode.Incremental), (folder, FolderWalkMode.Reset)], seen);
    }
}
