using System.Net;
using Lornevex.Library.Logging;
using Google;
using Google.Apis.Gmail.v1;
using Google.Apis.Requests;
using Google.Apis.Util;

namespace Lornevex.Proprietary.GoogleWorkspace;

/// <summary>
/// Fills in <see cref="Google.Apis.Gmail.v1.Data.Message"/> metadata in large batches.
/// </summary>
/// <remarks>
/// <para>
/// The message listing contains only IDs, so every message requires its own metadata request.
/// Executing each request individually means one HTTP round-trip per message, which for an account
/// with many thousands of messages dominates the runtime of the backup.
/// </para>
/// <para>
/// Each HTTP batch holds at most <see cref="BatchSize"/> sub-requests.
/// </para>
/// <para>
/// A batch is not all-or-nothing: Gmail answers each sub-request (and therefore failure) on its
/// own. Only sub-requests that turn out to be retryable are re-queued, after a back-off.
/// </para>
/// </remarks>
internal static class GmailMessageBatch
{
    private static readonly string LOGTAG = Log.LogTagFromType(typeof(GmailMessageBatch));

    /// <summary>
    /// Maximum number of message IDs fetched with a single HTTP batch request.
    /// </summary>
    public const int BatchSize = 50;

    /// <summary>
    /// Fetches metadata for the given messages, batching the requests and retrying whatever Gmail
    /// reports as temporarily unavailable.
    /// </summary>
    /// <remarks>
    /// A message that no longer exists when this is called (it was deleted between the listing and
    /// the fetch) is skipped rather than treated as an error.
    /// </remarks>
    public static Task<List<Google.Apis.Gmail.v1.Data.Message>> GetMetadataAsync(
        GmailService service,
        string userId,
        IReadOnlyCollection<string> messageIds,
        CancellationToken cancellationToken)
        => GetMetadataAsync(service, userId, messageIds, GoogleRetryHandler.CreateBackOff(), cancellationToken);

    /// <summary>
    /// As <see cref="GetMetadataAsync(GmailService,string,IReadOnlyCollection{string},CancellationToken)"/>,
    /// but with the back-off supplied by the caller.
    /// </summary>
    public static Task<List<Google.Apis.Gmail.v1.Data.Message>> GetMetadataAsync(
        GmailService service,
        string userId,
        IReadOnlyCollection<string> messageIds,
        IBackOff backOff,
        CancellationToken cancellationToken)
        => GetMetadataAsync(service, userId, messageIds, backOff, onFetchFailed: (_, _) => { }, cancellationToken);

    /// <summary>
    /// As the other overloads, but reporting every message that could not be fetched for a
    /// reason other than it being deleted, so the caller can decide whether that matters.
    /// </summary>
    /// <param name="onFetchFailed">
    /// Called once for every message that could not be fetched, with the error Gmail reported for
    /// its sub-request. Never called for messages that no longer exist.
    /// </param>
    public static async Task<List<Google.Apis.Gmail.v1.Data.Message>> GetMetadataAsync(
        GmailService service,
        string userId,
        IReadOnlyCollection<string> messageIds,
        IBackOff backOff,
        Action<string, RequestError> onFetchFailed,
        CancellationToken cancellationToken)
    {
        // The result list is sized for the best case, where every message is fetched and none is
        // skipped as deleted or failed.
        var messages = new List<Google.Apis.Gmail.v1.Data.Message>(messageIds.Count);
        // A copy, so that retries can rebuild the work list without touching the caller's
        // collection.
        var pending = messageIds.ToList();
        var attempt = 0;

        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var failed = new List<(string Id, RequestError Error)>();

            // Every chunk is sent as its own HTTP batch of at most BatchSize sub-requests. For
            // example, 120 pending IDs go out as 50, 50 and 20.
            foreach (var chunk in pending.Chunk(BatchSize))
            {
                var batch = new BatchRequest(service);

                foreach (var id in chunk)
                {
                    var request = service.Users.Messages.Get(userId, id);
                    request.Format = UsersResource.MessagesResource.GetRequest.FormatEnum.Metadata;

                    // The callback runs once per sub-request. The id captured here is the only
                    // link from a failure back to its message, because the error does not carry
                    // the ID.
                    batch.Queue<Google.Apis.Gmail.v1.Data.Message>(request, (message, error, _, response) =>
                    {
                        // Locking one list also guards the failed list, so the two callback writes
                        // never interleave.
                        lock (messages)
                        {
                            // A success with no body counts as a failure. Its code comes from the
                            // sub-response, or 0 if there is none, so it can never be taken for a
                            // 404 skip.
                            if (error is null && message is not null)
                                messages.Add(message);
                            else
                                failed.Add((id, error ?? new RequestError { Code = (int?)response?.StatusCode ?? 0, Message = "Empty response" }));
                        }
                    });
                }

                await batch.ExecuteAsync(cancellationToken).ConfigureAwait(false);
            }

            // From here, pending holds only the IDs that are retried in the next round. Deleted
            // messages and permanent failures drop out for good.
            pending.Clear();
            // The last retryable error seen in this round. It goes into the log and into the
            // exception that is thrown when the retries run out.
            RequestError? retryable = null;

            foreach (var (id, error) in failed)
            {
                if (error.Code == (int)HttpStatusCode.NotFound)
                {
                    // Deleted since the listing was read. Nothing to write for it.
                    Log.WriteVerboseMessage(LOGTAG, "GmailMessageGone", Strings.GmailMessageGone(id, userId));
                    continue;
                }

                if (GoogleServiceErrors.IsRetryable(error))
                {
                    pending.Add(id);
                    retryable = error;
                }
                else
                {
                    Log.WriteWarningMessage(LOGTAG, "GmailMessageFetchFailed", null,
                        Strings.GmailMessageFetchFailed(id, userId, error.Code, error.Message ?? ""));
                    onFetchFailed(id, error);
                }
            }

            if (pending.Count == 0)
                break;

            // The attempt number counts whole rounds, not single messages, so one back-off wait
            // covers every message retried together.
            attempt++;
            var wait = backOff.GetNextBackOff(attempt);
            // The back-off signals that it is exhausted by going negative or past MaxWait. The
            // remaining messages then fail together, with the HTTP status of the last retryable
            // error, or 0 if there was none.
            if (wait < TimeSpan.Zero || wait > GoogleRetryHandler.MaxWait)
                throw new GoogleApiException(service.Name,
                        Strings.GmailBatchRetriesExhausted(pending.Count, userId, retryable?.Code ?? 0, retryable?.Message ?? ""))
                    { HttpStatusCode = (HttpStatusCode)(retryable?.Code ?? 0), Error = retryable };

            Log.WriteInformationMessage(LOGTAG, "GmailBatchRetry",
                Strings.GmailBatchRetry(pending.Count, userId, retryable?.Code ?? 0, attempt, wait));

            // This waits through the full back-off, but a cancellation cuts it short with an
            // exception instead of a partial result.
            await Task.Delay(wait, cancellationToken).ConfigureAwait(false);
        }

        return messages;
    }
}
