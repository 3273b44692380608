using System.Text.Json;

namespace Lornevex.Proprietary.GoogleWorkspace;

internal static partial class GmailMailboxWalk
{
    private static readonly string LOGTAG = Lornevex.Library.Logging.Log.LogTagFromType(typeof(GmailMailboxWalk));

    private const int HISTORY_PAGE_SIZE = 500;

    internal const string MESSAGE_EXTENSION = ".eml";

    /// <summary>
    /// Prefix of user-created label ids; a history entry naming an unlisted label with this prefix
    /// causes the label listing to be fetched again.
    /// </summary>
    private const string USER_LABEL_PREFIX = "Label_";

    /// <summary>
    /// Streams the entries of one mailbox — its labels and a settings pseudo-file — one at a time.
    /// When change tracking is active and a state was stored by an earlier backup, the history since
    /// that state is read and only the changed messages are passed to the label entries; labels the
    /// history mentions that were not listed are fetched again. Otherwise (no stored state, or the
    /// history is unusable) a full walk runs and the current history id is stored at its end.
    /// The settings entry is placed last.
    /// </summary>
    public static async IAsyncEnumerable<Lornevex.Library.Interface.ISourceProviderEntry> EnumerateAsync(
        SourceProvider provider,
        string userId,
        string path,
        Google.Apis.Gmail.v1.GmailService service,
        IReadOnlyList<Google.Apis.Gmail.v1.Data.Label> labels,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var tracker = provider.ChangeTracker;
        var deltaActive = provider.GmailDeltaActive;
        var stateKey = deltaActive ? ChangeTrackingKeys.Gmail(provider.ChangeTrackingUserScope(userId)) : null;
        var stored = stateKey == null ? null : tracker.GetState(stateKey);
        // Only the mailbox path is marked here; label paths are marked per mode below.
        if (deltaActive)
            tracker.MarkExaminedSubtree(path);

        // Labels are marked incremental before the history is read; a fallback to the full walk
        // marks them examined again below.
        if (stored != null)
            foreach (var label in labels)
                tracker.MarkIncremental(LabelPath(path, label));

        var hintSaved = false;
        try
        {
            IncrementalPlan? plan = null;
            if (stored != null && stateKey != null)
                plan = await TryReadHistoryAsync(provider, userId, path, service, stateKey, stored, cancellationToken).ConfigureAwait(false);

            if (plan != null)
            {
                var known = labels.Select(x => x.Id).ToHashSet(StringComparer.Ordinal);
                // Only an unknown id with the user-label prefix triggers the second listing; other
                // unknown ids are not looked up again.
                if (plan.ByLabel.Keys.Any(id => !known.Contains(id) && id.StartsWith(USER_LABEL_PREFIX, StringComparison.Ordinal)))
                {
                    var listed = (await service.Users.Labels.List(userId).ExecuteAsync(cancellationToken).ConfigureAwait(false)).Labels ?? [];
                    var extra = listed.Where(x => !string.IsNullOrEmpty(x.Id) && !known.Contains(x.Id!)).ToList();
                    foreach (var label in extra)
                        tracker.MarkIncremental(LabelPath(path, label));

                    Lornevex.Library.Logging.Log.WriteVerboseMessage(LOGTAG, "GmailLabelsRelisted",
                        "The history of user {0} mentioned labels that were not listed, {1} new label(s) were found", userId, extra.Count);

                    // Labels found only in the history are appended after the known ones, so known
                    // labels keep their order and the new ones also receive their changes from the
                    // plan.
                    labels = [.. labels, .. extra];
                }

                foreach (var label in labels)
                {
                    if (cancellationToken.IsCancellationRequested)
                        yield break;

                    // A label with no changes in the plan gets an empty list, not null; null is
                    // passed only on a full walk.
                    yield return new Lornevex.Proprietary.GoogleWorkspace.SourceItems.GmailLabelSourceEntry(
                        provider, userId, path, label, service, plan.ByLabel.GetValueOrDefault(label.Id) ?? [], stateKey);
                }

                // Cancellation is checked before the settings entry and again before storing the
                // state, so an abandoned walk never records a new history point and the finally
                // block marks it failed.
                if (cancellationToken.IsCancellationRequested)
                    yield break;

                yield return new Lornevex.Proprietary.GoogleWorkspace.SourceItems.GmailSettingsSourceEntry(userId, path, service);

                // The history id from the plan is stored only after every label and the settings
                // entry were yielded; storing it earlier would skip changes from an unfinished
                // walk on the next backup.
                tracker.SetState(stateKey, plan.HistoryId);
                hintSaved = true;
                yield break;
            }

            // A stored state with a null plan means the history could not be used, so every label
            // is marked as examined in full instead of incremental.
            if (stored != null)
            {
                foreach (var label in labels)
                    tracker.MarkExaminedSubtree(LabelPath(path, label));
            }

            string? recordedHistoryId = null;
            if (stateKey != null)
            {
                // The history id is read before any label is walked, so changes made during the
                // walk are read again by the next incremental run rather than lost.
                var profile = await service.Users.GetProfile(userId).ExecuteAsync(cancellationToken).ConfigureAwait(false);
                recordedHistoryId = profile.HistoryId?.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            foreach (var label in labels)
            {
                if (cancellationToken.IsCancellationRequested)
                    yield break;

                yield return new Lornevex.Proprietary.GoogleWorkspace.SourceItems.GmailLabelSourceEntry(provider, userId, path, label, service, null, stateKey);
            }

            if (cancellationToken.IsCancellationRequested)
                yield break;

            yield return new Lornevex.Proprietary.GoogleWorkspace.SourceItems.GmailSettingsSourceEntry(userId, path, service);

            if (stateKey != null)
            {
                if (recordedHistoryId == null)
                    Lornevex.Library.Logging.Log.WriteWarningMessage(LOGTAG, "GmailHistoryIdMissing", null, Strings.GmailHistoryIdMissing(userId));

                // When the profile has no history id an empty string is stored, and a warning is
                // logged.
                tracker.SetState(stateKey, recordedHistoryId ?? string.Empty);
            }
            hintSaved = true;
        }
        finally
        {
            // Only a complete walk records the state; a walk that fails or is abandoned
            // (e.g. on cancellation) marks the state as failed.
            if (!hintSaved && stateKey != null)
                tracker.MarkStateFailed(stateKey);
        }
    }

    private static string LabelPath(string mailboxPath, Google.Apis.Gmail.v1.Data.Label label)
        => Lornevex.Library.Common.IO.Util.AppendDirSeparator(Lornevex.Library.Common.IO.SystemIO.IO_OS.PathCombine(mailboxPath, label.Id));

    /// <summary>
    /// One mailbox's history since its recorded state: the changed messages keyed by label id and
    /// the history id to store once the walk completes.
    /// </summary>
    private sealed record IncrementalPlan(
        Dictionary<string, List<Google.Apis.Gmail.v1.Data.Message>> ByLabel,
        string HistoryId);
}
