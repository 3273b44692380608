using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lornevex.Library.Interface;
using Lornevex.Library.Logging;
using Lornevex.Library.Utility;

namespace Lornevex.Library.SourceProvider.ChangeTracking;

/// <summary>
/// Tracks which parts of the local filesystem were enumerated during an incremental scan,
/// and the change tracking state that is carried from one backup to the next.
/// </summary>
public sealed class ChangeTracker
{
    /// <summary>
    /// The number of consecutive backups a change tracking key may fail to advance for before it is
    /// reset, so that the next backup lists it in full instead of relying on the tracked changes.
    /// </summary>
    /// <remarks>
    /// A key is left as it was loaded when a listing or download below it fails, so the same
    /// changes are retried until the key is advanced. A persistent error would thereby keep the
    /// backup from ever seeing deeper changes.
    /// </remarks>
    public const int MAX_CONSECUTIVE_FAILURES = 3;

    /// <summary>
    /// The prefix of the state key in which the number of consecutive failed runs is stored.
    /// </summary>
    private const string FAILURE_COUNT_PREFIX = "failures:";

    /// <summary>
    /// The prefix of the state key in which the source paths of individual failed items are stored.
    /// </summary>
    private const string FAILED_ITEMS_PREFIX = "failed-items:";

    /// <summary>
    /// The maximum number of individual failed items that is tracked and given up on.
    /// </summary>
    /// <remarks>
    /// When more items fail below a key, they are not tracked individually, and the key is
    /// handled as a failed key, so that it is eventually reset and listed in full.
    /// </remarks>
    public const int MAX_TRACKED_FAILED_ITEMS = 1000;

    /// <summary>
    /// The number of failed items to name in the warning when giving up on them.
    /// </summary>
    private const int NAMED_FAILED_ITEMS = 5;

    private static readonly string LOGTAG = Log.LogTagFromType<ChangeTracker>();
    private static readonly char SEPARATOR = Path.DirectorySeparatorChar;

    /// <summary>
    /// The failed items of a run, and for how many consecutive runs the same items failed.
    /// </summary>
    private sealed class FailedItems
    {
        /// <summary>
        /// The number of consecutive runs in which the failed items were the same.
        /// </summary>
        [JsonPropertyName("runs")]
        public int Runs { get; set; }

        /// <summary>
        /// The hashes of the source paths that failed to process; the paths are not stored in the clear.
        /// </summary>
        [JsonPropertyName("items")]
        public List<string> Items { get; set; } = [];
    }

    /// <summary>
    /// Marks recorded for a path; the union of marks applies.
    /// </summary>
    [Flags]
    private enum Mark
    {
        /// <summary>
        /// The folder is walked incrementally, so only the changes below it are listed.
        /// </summary>
        Incremental = 1,

        /// <summary>
        /// Everything at and below the path was examined, so its whole branch was enumerated.
        /// </summary>
        ExaminedSubtree = 2,

        /// <summary>
        /// Only the item at the path itself was examined, without a content listing of it.
        /// </summary>
        ExaminedSelf = 4,
    }

    /// <summary>
    /// The identifiers tracked for a path whose file identifiers are known to be stable.
    /// </summary>
    private sealed class IdScope
    {
        /// <summary>
        /// The identifiers of items that were touched below this path.
        /// </summary>
        public readonly ConcurrentDictionary<string, byte> Touched = new(StringComparer.Ordinal);

        /// <summary>
        /// The identifiers of folders whose whole branch was examined.
        /// </summary>
        public readonly ConcurrentDictionary<string, byte> Subtrees = new(StringComparer.Ordinal);
    }

    private readonly ConcurrentDictionary<string, Mark> _marks = new(Utility.Utility.ClientFilenameStringComparer);
    private readonly ConcurrentDictionary<string, IdScope> _idScopes = new(Utility.Utility.ClientFilenameStringComparer);

    private IReadOnlyDictionary<string, string> _loaded
        = new Dictionary<string, string>(StringComparer.Ordinal);

    private string[] _loadedKeys = [];

    /// <summary>
    /// Values are stored as factories and evaluated only in Export, so they capture the state at
    /// export time rather than when they were set.
    /// </summary>
    private readonly ConcurrentDictionary<string, Func<string>> _exported = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, byte> _failedKeys = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, byte>> _failedItems = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, byte> _invalidatedKeys = new(StringComparer.Ordinal);

    /// <summary>
    /// An optional observer notified when a path transitions to a folder-walk mode:
    /// first to <see cref="FolderWalkMode.Incremental"/> via <see cref="MarkIncremental"/>, and
    /// to <see cref="FolderWalkMode.Reset"/> via <see cref="MarkExaminedSubtree"/> when the path
    /// was already incremental.
    /// </summary>
    private volatile Action<string, FolderWalkMode> _folderWalkObserver;

    /// <summary>
    /// Hashes a source path that failed to process, to keep the failed item list compact
    /// and to avoid storing original paths.
    /// </summary>
    private static string HashFailedItem(string item)
        => // Twelve bytes of the hash (96 bits) are plenty for an equality check
        Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(item))[..12]);

    /// <summary>
    /// Gets a value indicating whether change tracking state is available for this backup.
    /// </summary>
    public bool IsActive { get; private set; }

    /// <summary>
    /// Sets an observer that is notified when a path transitions to a folder-walk mode, or
    /// <c>null</c> to remove the observer.
    /// </summary>
    /// <remarks>
    /// The observer is invoked synchronously from the call that marks the path.
    /// </remarks>
    public void SetFolderWalkObserver(Action<string, FolderWalkMode> observer)
        => _folderWalkObserver = observer;

    /// <summary>
    /// Loads the change tracking state.
    /// </summary>
    /// <param name="state">The previously exported change tracking state, or an empty state when none is available.</param>
    public void Load(IReadOnlyDictionary<string, string> state)
    {
        _loaded = state;
        // The keys are sorted ordinally, so all keys sharing a prefix form one contiguous run,
        // which GetLoadedKeysWithPrefix finds by binary search.
        _loadedKeys = [.. state.Keys.OrderBy(x => x, StringComparer.Ordinal)];
        IsActive = true;
    }

    /// <summary>
    /// Gets the change tracking state that was loaded, or <c>null</c> when a full examination is needed.
    /// </summary>
    /// <remarks>
    /// The loaded state is read-only, so it is safe to access concurrently.
    /// </remarks>
    /// <param name="key">The change tracking key.</param>
    public string GetState(string key)
    {
        if (!IsActive)
            return null;

        var value = _loaded.GetValueOrDefault(key);
        // An empty value is what Export writes for a reset or invalid key, so it reads back as
        // null, meaning a full examination.
        return !string.IsNullOrEmpty(value) ? value : null;
    }

    /// <summary>
    /// Gets the keys of the loaded change tracking state that start with a prefix.
    /// </summary>
    /// <param name="prefix">The key prefix.</param>
    public IEnumerable<string> GetLoadedKeysWithPrefix(string prefix)
    {
        if (!IsActive)
            return [];

        // A negative result is the bitwise complement of the insertion point, which is the first
        // key not less than the prefix; the prefix scan starts there.
        var i = Array.BinarySearch(_loadedKeys, prefix, StringComparer.Ordinal);
        if (i < 0)
            i = ~i;

        var keys = new List<string>();
        for (; i < _loadedKeys.Length && _loadedKeys[i].StartsWith(prefix, StringComparison.Ordinal); i++)
            keys.Add(_loadedKeys[i]);

        return keys;
    }

    /// <summary>
    /// Sets a change tracking state value.
    /// </summary>
    /// <param name="key">The change tracking key.</param>
    /// <param name="value">The change tracking state value.</param>
    public void SetState(string key, string value)
        => SetState(key, () => value);

    /// <summary>
    /// Sets a change tracking state value that is captured when the state is exported.
    /// </summary>
    /// <param name="key">The change tracking key.</param>
    /// <param name="valueFactory">A function that returns the current change tracking state value.</param>
    public void SetState(string key, Func<string> valueFactory)
    {
        if (IsActive)
            _exported[key] = valueFactory;
    }

    /// <summary>
    /// Marks a change tracking key as failed, so that its state is left unchanged when the state is exported,
    /// and the same changes are examined again the next time.
    /// </summary>
    /// <param name="key">The change tracking key.</param>
    public void MarkStateFailed(string key)
    {
        // TryAdd succeeds only the first time, so each key is logged once however often it fails.
        if (IsActive && _failedKeys.TryAdd(key, 0))
            Log.WriteVerboseMessage(LOGTAG, "ChangeTrackingKeyHeldBack", "A listing or download below \"{0}\" failed, so its change tracking state is not advanced", key);
    }

    /// <summary>
    /// Marks the listing or download of an individual item as failed, so that the change tracking
    /// key is held back for it.
    /// </summary>
    /// <remarks>
    /// The hashed paths of the failed items, and for how many consecutive runs the same items failed are
    /// exported under a separate state key. After <see cref="MAX_CONSECUTIVE_FAILURES"/> consecutive
    /// runs with the same failures the items are given up on, a warning names them, and the key is
    /// advanced past them.
    /// </remarks>
    /// <param name="key">The change tracking key.</param>
    /// <param name="item">The source path of the item that failed.</param>
    public void MarkItemFailed(string key, string item)
    {
        if (!IsActive)
            return;

        // Each item is logged once per key, and the inner set is created on the first failure
        // below the key.
        if (_failedItems.GetOrAdd(key, _ => new ConcurrentDictionary<string, byte>(StringComparer.Ordinal)).TryAdd(item, 0))
            Log.WriteVerboseMessage(LOGTAG, "ChangeTrackingItemHeldBack", "The listing or download of \"{0}\" below \"{1}\" failed, so the change tracking state of the key is not advanced", item, key);
    }

    /// <summary>
    /// Marks a change tracking key as invalid, so that an empty state is exported in its place.
    /// </summary>
    /// <param name="key">The change tracking key.</param>
    public void MarkLoadedStateInvalid(string key)
    {
        if (IsActive)
            _invalidatedKeys.TryAdd(key, 0);
    }

    /// <summary>
    /// Exports the change tracking state.
    /// </summary>
    public IReadOnlyDictionary<string, string> Export()
    {
        var exported = new Dictionary<string, string>(StringComparer.Ordinal);

        // A key counts as failed when it was marked failed as a whole, or when any individual item
        // below it failed.
        var failedKeys = new HashSet<string>(_failedKeys.Keys, StringComparer.Ordinal);
        failedKeys.UnionWith(_failedItems.Keys);

        foreach (var (key, valueFactory) in _exported)
        {
            // A failed key's new value is never exported here; the loop below decides whether it
            // keeps its loaded value, is reset, or is advanced.
            if (!failedKeys.Contains(key))
                exported[key] = valueFactory();
        }

        foreach (var key in failedKeys)
        {
            // Items are tracked individually only when the key itself was not marked failed and at
            // most MAX_TRACKED_FAILED_ITEMS items failed. Otherwise the list is null, and only the
            // consecutive failure count below decides the key's fate.
            List<string> failedItems = (!_failedKeys.ContainsKey(key) && _failedItems.TryGetValue(key, out var items)
                    && items.Count <= MAX_TRACKED_FAILED_ITEMS)
                ? [.. items.Keys]
                : null;

            string itemsState = null;
            if (failedItems is not null)
            {
                // Identify an item across runs only by its hashed source path
                var failedHashes = failedItems.Select(HashFailedItem).ToList();
                var previous = GetPreviousFailedItems(key);

                // The current failures count as the same items when every current hash appeared
                // last run. A subset of last run's items therefore keeps the streak going, while
                // any new item restarts it at 1. For example, a loaded Runs of 2 with the same
                // items gives runs = 3, which reaches MAX_CONSECUTIVE_FAILURES.
                var sameItems = previous is not null
                    && failedHashes.All(new HashSet<string>(previous.Items, StringComparer.Ordinal).Contains);
                var runs = sameItems ? previous.Runs + 1 : 1;

                // Giving up also needs a value set for the key in this run. Without one there is
                // nothing to advance to, so the key falls through and is held back like any failed
                // key.
                if (sameItems && runs >= MAX_CONSECUTIVE_FAILURES && _exported.TryGetValue(key, out var valueFactory))
                {
                    // Only the first NAMED_FAILED_ITEMS paths are named. With 8 failed items, the
                    // warning names 5 and appends "and 3 more".
                    var namedItems = string.Join(", ", failedItems.Take(NAMED_FAILED_ITEMS));
                    if (failedItems.Count > NAMED_FAILED_ITEMS)
                        namedItems += $" and {failedItems.Count - NAMED_FAILED_ITEMS} more";

                    Log.WriteWarningMessage(LOGTAG, "ChangeTrackingItemsGivenUp", null, "The same {0} item(s) below \"{1}\" could not be read in {2} consecutive backups, so its change tracking state is advanced past them; they are backed up again when they change: {3}", failedItems.Count, key, runs, namedItems);
                    // Giving up advances the key to its current value and skips the failed-item
                    // and failure-count entries, so both streaks end here.
                    exported[key] = valueFactory();
                    continue;
                }

                itemsState = JsonSerializer.Serialize(
                    new FailedItems { Runs = runs, Items = failedHashes },
                    JsonSerializerOptions.Default);
            }

            // The failed-item history is written alongside the held-back key, so the next run can
            // tell whether the same items failed again.
            if (itemsState is not null)
                exported[FAILED_ITEMS_PREFIX + key] = itemsState;

            // An invalidated key, or one with no usable loaded state, is exported empty, so the
            // next backup lists it in full. No failure count is written here, so a later failure
            // starts counting from 0 again.
            if (_invalidatedKeys.ContainsKey(key) || !_loaded.TryGetValue(key, out var previousState) || string.IsNullOrEmpty(previousState))
            {
                exported[key] = string.Empty;
                continue;
            }

            // This counter rises on every held-back run, whether or not the failed items match. A
            // key whose failing items keep changing is therefore still reset after
            // MAX_CONSECUTIVE_FAILURES runs. For example, a loaded count of 1 gives 2, so the
            // state is kept; a loaded count of 2 gives 3, so it is reset.
            var failureCount = GetFailureCount(key) + 1;
            if (failureCount >= MAX_CONSECUTIVE_FAILURES)
            {
                Log.WriteWarningMessage(LOGTAG, "ChangeTrackingStateReset", null, "The change tracking state for \"{0}\" could not be advanced in {1} consecutive backups, so it is reset and the next backup lists it in full", key, failureCount);
                // The failure count is not exported on reset, so a reset key starts again from 0.
                exported[key] = string.Empty;
            }
            else
            {
                // Keep the loaded state, and remember for how many consecutive runs it was not advanced
                exported[key] = previousState;
                exported[FAILURE_COUNT_PREFIX + key] = failureCount.ToString(CultureInfo.InvariantCulture);
            }
        }

        return exported;
    }

    /// <summary>
    /// Gets the number of consecutive backups for which a change tracking key was not advanced.
    /// </summary>
    /// <param name="key">The change tracking key.</param>
    private int GetFailureCount(string key)
    {
        // A missing or unparsable count is treated as 0 consecutive failures.
        if (_loaded.TryGetValue(FAILURE_COUNT_PREFIX + key, out var value)
                && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var count))
            return count;

        return 0;
    }

    /// <summary>
    /// Gets the individual items that were previously recorded as failed for a change tracking key.
    /// </summary>
    /// <param name="key">The change tracking key.</param>
    private FailedItems GetPreviousFailedItems(string key)
    {
        if (!_loaded.TryGetValue(FAILED_ITEMS_PREFIX + key, out var value) || string.IsNullOrWhiteSpace(value))
            return null;

        try
        {
            var itemsState = JsonSerializer.Deserialize<FailedItems>(value);
            // A history with Runs below 1 is ignored, so a malformed entry restarts the streak
            // instead of extending it.
            return itemsState is not null && itemsState.Runs >= 1
                ? itemsState
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Marks a folder as incremental, so that only the changes below it are listed.
    /// </summary>
    /// <param name="folderPath">The folder path.</param>
    public void MarkIncremental(string folderPath)
        => AddMark(folderPath, Mark.Incremental);

    /// <summary>
    /// Marks a path whose item itself was examined.
    /// </summary>
    /// <param name="path">The path.</param>
    public void MarkExamined(string path)
        => AddMark(path, Mark.ExaminedSelf);

    /// <summary>
    /// Marks a folder whose whole branch below it was examined in full.
    /// </summary>
    /// <param name="folderPath">The folder path.</param>
    public void MarkExaminedSubtree(string folderPath)
        => AddMark(folderPath, Mark.ExaminedSubtree);

    /// <summary>
    /// Marks the identifier of an item that was touched below a path whose identifiers are known to be
    /// stable.
    /// </summary>
    /// <param name="scopePath">The path below which the identifiers are stable.</param>
    /// <param name="id">The identifier of the item.</param>
    public void MarkIdTouched(string scopePath, string id)
        => _idScopes.GetOrAdd(scopePath, _ => new IdScope()).Touched.TryAdd(id, 0);

    /// <summary>
    /// Marks the identifier of a folder whose whole branch was examined.
    /// </summary>
    /// <param name="scopePath">The path below which the identifiers are stable.</param>
    /// <param name="id">The identifier of the folder.</param>
    public void MarkIdSubtreeExamined(string scopePath, string id)
        => _idScopes.GetOrAdd(scopePath, _ => new IdScope()).Subtrees.TryAdd(id, 0);

    private void AddMark(string path, Mark mark)
    {
        var previous = (Mark)0;
        // The update delegate may run more than once when threads race on the same path, so
        // `previous` ends up holding the value seen by the attempt that won. If the path was
        // absent and the mark was added instead, `previous` stays 0, which counts as "no earlier
        // mark".
        _marks.AddOrUpdate(path, mark, (_, existing) => { previous = existing; return existing | mark; });

        var observer = _folderWalkObserver;
        if (observer is null)
            return;

        // A path is newly incremental when it was neither incremental nor examined in full
        if (mark == Mark.Incremental && (previous & (Mark.Incremental | Mark.ExaminedSubtree)) == 0)
            observer(path, FolderWalkMode.Incremental);
        // A path that was incremental and whose whole branch is now examined is reset
        else if (mark == Mark.ExaminedSubtree && (previous & Mark.Incremental) != 0 && (previous & Mark.ExaminedSubtree) == 0)
            observer(path, FolderWalkMode.Reset);
    }

    /// <summary>
    /// Determines whether a path was enumerated during the backup, either because it, or a folder
    /// above it, was examined, or because the incremental marks narrow the scan to a changed branch
    /// and the path is inside of it.
    /// </summary>
    /// <remarks>
    /// Below an incremental mark, a path counts as enumerated when the tracked file identifiers
    /// report it as touched.
    /// </remarks>
    /// <param name="path">The existing path.</param>
    public bool WasPathEnumerated(string path)
    {
        // Without any marks no scan was narrowed, so every path counts as enumerated.
        if (_marks.IsEmpty)
            return true;

        if (_marks.TryGetValue(path, out var mark) && (mark & (Mark.ExaminedSubtree | Mark.ExaminedSelf)) != 0)
            return true;

        var lookup = _marks.GetAlternateLookup<ReadOnlySpan<char>>();

        // Walk the ancestors of the path from its direct parent upwards, so that the most specific
        // marked ancestor decides
        var size = path.Length;
        // A trailing separator is dropped so that the path is not matched as its own ancestor.
        // Marked folders are looked up with a trailing separator, so folder marks must be stored
        // in that form to be found.
        if (size > 0 && path[size - 1] == SEPARATOR)
            size--;

        for (var j = size - 1; j >= 0; j--)
        {
            if (path[j] == SEPARATOR && lookup.TryGetValue(path.AsSpan(0, j + 1), out var ancestorMark))
            {
                // An examined-in-full ancestor means that everything below it was enumerated
                if ((ancestorMark & Mark.ExaminedSubtree) != 0)
                    return true;

                // Otherwise, the nearest incremental ancestor decides, without looking any higher
                if ((ancestorMark & Mark.Incremental) != 0)
                    return IsTouchedByIds(path, size);
            }
        }

        // A path with no marked ancestor lies outside every incremental branch, so it counts as
        // enumerated.
        return true;
    }

    /// <summary>
    /// Determines whether a folder is walked incrementally, that is, whether a folder enumerator is
    /// expected to list exactly the changed branch below it, without walking and filtering its content.
    /// </summary>
    /// <remarks>
    /// This holds when the folder, or the nearest marked ancestor, is marked incremental and not
    /// examined in full.
    /// </remarks>
    /// <param name="folderPath">The folder path.</param>
    public bool IsIncrementallyEnumeratedFolder(string folderPath)
    {
        if (_marks.IsEmpty)
            return false;

        // The separator is appended so that the folder itself is the first candidate checked,
        // before its ancestors.
        var path = folderPath.EndsWith(SEPARATOR) ? folderPath : folderPath + SEPARATOR;
        var lookup = _marks.GetAlternateLookup<ReadOnlySpan<char>>();

        for (var j = path.Length - 1; j >= 0; j--)
        {
            if (path[j] == SEPARATOR && lookup.TryGetValue(path.AsSpan(0, j + 1), out var mark))
            {
                if ((mark & Mark.ExaminedSubtree) != 0)
                    return false;

                if ((mark & Mark.Incremental) != 0)
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Determines whether a path is reported as touched by the identifiers tracked for any of
    /// its ancestors.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <param name="end">The index into the path, one past the last character that refers to the path.</param>
    private bool IsTouchedByIds(string path, int end)
    {
        if (_idScopes.IsEmpty)
            return false;

        var lookup = _idScopes.GetAlternateLookup<ReadOnlySpan<char>>();

        // Any identifier scope above the path may report it as touched
        for (var j = 0; j < end; j++)
        {
            // Scopes are found by prefixes ending in a separator, from the root downwards. The
            // first scope that reports the path as touched decides, and a scope that does not
            // report it leaves deeper scopes to be checked.
            if (path[j] != SEPARATOR || !lookup.TryGetValue(path.AsSpan(0, j + 1), out var scope))
                continue;

            if (IsTouchedByIds(scope, path.AsSpan(j + 1, end - (j + 1))))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Determines whether a path, relative to a folder whose file identifiers are stable, is
    /// reported as touched by the identifiers of that folder.
    /// </summary>
    /// <param name="scope">The identifiers of the folder.</param>
    /// <param name="relative">The path relative to the folder.</param>
    private static bool IsTouchedByIds(IdScope scope, ReadOnlySpan<char> relative)
    {
        // An empty scope can report nothing, so the lookups are skipped.
        if (scope.Touched.IsEmpty && scope.Subtrees.IsEmpty)
            return false;

        var subtrees = scope.Subtrees.GetAlternateLookup<ReadOnlySpan<char>>();
        var touched = scope.Touched.GetAlternateLookup<ReadOnlySpan<char>>();

        while (true)
        {
            // Each component of the relative path is looked up on its own. A component found among
            // the subtree identifiers covers everything below it, whereas the touched identifiers
            // are checked only for the last component.
            var j = relative.IndexOf(SEPARATOR);
            var child = j < 0 ? relative : relative[..j];

            // Everything below a folder whose whole branch was examined counts as touched
            if (child.Length > 0 && subtrees.ContainsKey(child))
                return true;

            // The last part of the path counts when its identifier was touched
            if (j < 0)
                return child.Length > 0 && touched.ContainsKey(child);

            // Consecutive or trailing separators produce empty components, which never match an
            // identifier.
            relative = relative[(j + 1)..];
        }
    }
}
