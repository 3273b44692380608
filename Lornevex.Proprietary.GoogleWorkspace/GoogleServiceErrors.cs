using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using Lornevex.Library.Interface;
using Lornevex.Library.Logging;
using Lornevex.Proprietary.GoogleWorkspace.SourceItems;
using Google;
using Google.Apis.Requests;

namespace Lornevex.Proprietary.GoogleWorkspace;

/// <summary>
/// Classifies <see cref="GoogleApiException"/>s raised by the Google APIs this provider calls,
/// so routine, benign conditions (a service that isn't enabled for a user, a change/sync token
/// that has expired) are expected and handled - rather than surfacing as backup warnings.
///
/// Each predicate returns <c>false</c> for an exception it doesn't recognise, so a genuine error
/// still propagates. Reason strings follow Google's documented error reasons:
/// https://developers.google.com/workspace/drive/api/v3/handle-errors
/// https://developers.google.com/gmail/api/v1/reference/Status
/// https://cloud.google.com/apis/design/errors
/// </summary>
internal static class GoogleServiceErrors
{
    private static readonly string LOGTAG = Log.LogTagFromType(typeof(GoogleServiceErrors));

    /// <summary>
    /// True when the exception means a per-user service simply isn't available for the account
    /// (e.g. an actor with no Calendar access). The caller should skip that service quietly,
    /// falling back on a clean "no items" result.
    /// </summary>
    public static bool IsServiceNotAvailableForUser(Exception ex, SourceItemType type)
    {
        // A non-Google exception is never treated as a missing service.
        if (ex is not GoogleApiException gex)
            return false;

        // Null reasons become "", which never equals "notACalendarUser".
        var reasons = gex.Error?.Errors?.Select(e => e.Reason ?? "") ?? [];
        var message = ex.Message ?? "";

        // Only these three types are recognised; every other type returns false, so its errors
        // propagate.
        return type switch
        {
            // A non-existent ("Resource Unavailable") user's calendarList returns 403
            // with reason notACalendarUser.
            // https://developers.google.com/workspace/calendar/api/guides/handle-errors
            SourceItemType.UserCalendar => gex.HttpStatusCode == HttpStatusCode.Forbidden
                && (reasons.Contains("notACalendarUser", StringComparer.OrdinalIgnoreCase)
                    || message.Contains("must be signed up for Google Calendar", StringComparison.OrdinalIgnoreCase)),

            // An account without a Gmail service enabled returns 400 failedPrecondition:
            // "Mail service not enabled".
            // https://developers.google.com/workspace/gmail/api/v1/reference/Status
            SourceItemType.UserGmail => gex.HttpStatusCode == HttpStatusCode.BadRequest
                && message.Contains("Mail service not enabled", StringComparison.OrdinalIgnoreCase),

            // An actor with no Tasks access returns 404.
            SourceItemType.UserTasks => gex.HttpStatusCode == HttpStatusCode.NotFound,

            _ => false,
        };
    }

    /// <summary>
    /// True when a Gmail history-based incremental listing can't be served because the history
    /// id has aged out (404), so a full re-list must be performed.
    /// </summary>
    public static bool IsGmailHistoryExpired(Exception ex)
    {
        if (ex is not GoogleApiException gex)
            return false;

        // Any 404 counts, with no reason check. A 404 for some other cause also triggers a full
        // re-list.
        return gex.HttpStatusCode == HttpStatusCode.NotFound;
    }

    /// <summary>
    /// True when a Drive Changes API page token has expired or is otherwise unusable. Google
    /// returns 400 invalidPageToken for a bad/expired token; some 404 responses also mean
    /// the token is gone. In every case the right move is to throw away the token and rebuild
    /// the baseline by walking the whole drive.
    /// https://developers.google.com/workspace/drive/api/v3/reference/changes/getStartPageToken
    /// </summary>
    public static bool IsDriveChangesTokenRejected(Exception ex)
        => ex is GoogleApiException gex
            && gex.HttpStatusCode is HttpStatusCode.BadRequest or HttpStatusCode.NotFound;

    /// <summary>
    /// True when a Calendar sync token has expired (410 Gone). The caller then drops the token
    /// and lists the whole calendar again.
    /// https://developers.google.com/workspace/calendar/api/guides/sync
    /// </summary>
    public static bool IsCalendarSyncTokenExpired(Exception ex)
        => ex is GoogleApiException gex && gex.HttpStatusCode == HttpStatusCode.Gone;

    /// <summary>
    /// True when a People sync token has expired (400 EXPIRED_SYNC_TOKEN). The caller then
    /// drops the token and lists the whole directory again.
    /// https://developers.google.com/people/v1/contacts#sync_contacts
    /// </summary>
    public static bool IsPeopleSyncTokenExpired(Exception ex)
    {
        // Only a 400 can mean an expired People token; other statuses are left to propagate.
        if (ex is not GoogleApiException gex || gex.HttpStatusCode != HttpStatusCode.BadRequest)
            return false;

        // The reason may be in .Error / .Errors, or only in the raw response body, or only in
        // a message text. ParseErrorBody scrapes the reason out of the raw body.
        var fromError = gex.Error?.Errors?.Select(e => e.Reason ?? "") ?? [];
        // Structured reasons are checked first, so the JSON body is parsed only when they don't
        // match.
        if (fromError.Contains("EXPIRED_SYNC_TOKEN", StringComparer.OrdinalIgnoreCase))
            return true;

        var (reasons, message) = ParseErrorBody(gex.Error?.ErrorResponseContent);
        // The body's reasons, the exception text and the body's message are each a separate
        // fallback. A match in any one of them is enough.
        if (reasons.Contains("EXPIRED_SYNC_TOKEN", StringComparer.OrdinalIgnoreCase)
            || (gex.Message ?? "").Contains("EXPIRED_SYNC_TOKEN", StringComparison.OrdinalIgnoreCase)
            || (message ?? "").Contains("EXPIRED_SYNC_TOKEN", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// True when Google refuses to serve the <b>content</b> of a Drive item we tried to download
    /// (<c>cannotDownload*</c> reasons, HTTP 403). The item's <i>metadata</i> remains readable, so
    /// callers should record it and keep going rather than failing the whole file or account.
    /// </summary>
    public static bool IsContentNotDownloadable(Exception ex)
        => FindForbiddenReason(ex, CONTENT_NOT_DOWNLOADABLE_REASONS) is not null;

    /// <summary>
    /// Download-refusal reasons reported with a 403.
    /// </summary>
    private static readonly HashSet<string> CONTENT_NOT_DOWNLOADABLE_REASONS = new(StringComparer.OrdinalIgnoreCase)
    {
        "cannotDownloadRevision",
        "cannotDownloadFile",
        "cannotDownloadAbusiveFile"
    };

    /// <summary>
    /// True when Google refuses an <b>export</b> (Docs-type file converted to an office format) as
    /// too large - <c>exportSizeLimitExceeded</c>, HTTP 403. Callers should record it and continue.
    /// https://developers.google.com/workspace/drive/api/guides/handle-errors
    /// </summary>
    public static bool IsExportSizeLimitExceeded(Exception ex)
        => FindForbiddenReason(ex, EXPORT_SIZE_LIMIT_REASONS) is not null;

    /// <summary>
    /// Export-size refusal reasons reported with a 403.
    /// </summary>
    private static readonly HashSet<string> EXPORT_SIZE_LIMIT_REASONS = new(StringComparer.OrdinalIgnoreCase)
    {
        "exportSizeLimitExceeded"
    };

    /// <summary>
    /// Searches a Google 403's <b>error reasons and message text</b> for any of the supplied
    /// reasons, returning the matched reason - or <c>null</c> if it isn't that kind of 403.
    /// Shared by the content-refusal and export-limit classifiers so the matching rules (status
    /// check plus reason-or-message, case-insensitive) live in one place. The raw JSON body is
    /// scraped as a second source, since Error.Errors may be empty.
    /// </summary>
    private static string? FindForbiddenReason(Exception ex, HashSet<string> candidates)
    {
        if (ex is not GoogleApiException gex || gex.HttpStatusCode != HttpStatusCode.Forbidden)
            return null;

        // Reasons live in two places: Error.Errors[].Reason when the SDK populated Error, and the
        // raw JSON body otherwise. ParseErrorBody handles the latter.
        var fromError = gex.Error?.Errors?.Select(e => e.Reason ?? "") ?? [];
        // The raw body is scraped even when Error.Errors is populated. A reason found in both
        // sources is just checked twice.
        var (fromBody, _) = ParseErrorBody(gex.Error?.ErrorResponseContent);

        foreach (var reason in fromError.Concat(fromBody))
        {
            // TryGetValue hands back the set's own spelling, not the casing Google sent. A reason
            // of "CANNOTDOWNLOADFILE" yields "cannotDownloadFile", which the case-sensitive switch
            // in DescribeRefusal needs in order to match.
            if (candidates.TryGetValue(reason, out var match))
                return match;
        }

        // The exception message may still carry the reason, so keep that as a last resort.
        var message = gex.Message ?? "";
        // This returns null when no candidate appears in the text. HashSet iteration order is
        // unspecified, so if the message names several candidates, which one comes back is not
        // fixed.
        return candidates.FirstOrDefault(r => message.Contains(r, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Maps a content-policy refusal reason to a user-facing explanation of what it means.
    /// </summary>
    private static string DescribeRefusal(string reason) => reason switch
    {
        "cannotDownloadFile" => Strings.CannotDownloadFileReason(reason),
        "cannotDownloadAbusiveFile" => Strings.CannotDownloadAbusiveFileReason(reason),
        "cannotDownloadRevision" => Strings.CannotDownloadRevisionReason(reason),
        _ => reason
    };

    /// <summary>
    /// True when a Drive item is simply no longer downloadable - gone or purged between the
    /// listing and the download (HTTP 404).
    /// </summary>
    public static bool IsContentGone(Exception ex)
        => ex is GoogleApiException gex && gex.HttpStatusCode == HttpStatusCode.NotFound;

    /// <summary>
    /// Turns a recoverable failure of a <b>Drive file's content</b> into a gap that is recorded
    /// rather than failing - a <see cref="SourceEntryAccessDeniedException"/> for a
    /// <c>cannotDownload*</c> refusal, <see cref="FileNotFoundException"/> for a gone item.
    /// Anything unrecognised is returned unchanged.
    /// </summary>
    public static Exception AsContentRefusal(Exception ex, string description)
    {
        // This calls FindForbiddenReason directly rather than IsContentNotDownloadable, because
        // the matched reason is needed for DescribeRefusal.
        var reason = FindForbiddenReason(ex, CONTENT_NOT_DOWNLOADABLE_REASONS);
        // The refusal path requires 403 and the gone path requires 404, so the two branches never
        // both apply.
        if (reason is not null)
        {
            Log.WriteVerboseMessage(LOGTAG, "ContentNotDownloadable", ex, Strings.ContentNotDownloadable(description, ex.Message));
            // The original exception is kept as the inner exception, so its status and body stay
            // available to whoever logs the gap.
            return new Library.Interface.SourceEntryAccessDeniedException(Strings.ContentNotDownloadable(description, ex.Message), DescribeRefusal(reason), ex);
        }

        if (IsContentGone(ex))
        {
            Log.WriteVerboseMessage(LOGTAG, "ContentGone", ex, Strings.ContentGone(description, ex.Message));
            return new FileNotFoundException(Strings.ContentGone(description, ex.Message), ex);
        }

        // The same instance comes back unwrapped, so a caller can rethrow it unchanged.
        return ex;
    }

    /// <summary>
    /// The revision counterpart of <see cref="AsContentRefusal"/>. A <c>cannotDownload*</c>
    /// refusal and a gone revision (404) both become a
    /// <see cref="Library.Interface.SourceEntrySkippedException"/>, which is reported as a skip.
    /// Anything unrecognised is returned unchanged.
    /// </summary>
    public static Exception AsRevisionRefusal(Exception ex, string description)
    {
        // Unlike AsContentRefusal, this needs no matched reason, because a skip carries only the
        // message.
        if (IsContentNotDownloadable(ex))
        {
            Log.WriteVerboseMessage(LOGTAG, "ContentNotDownloadable", ex, Strings.ContentNotDownloadable(description, ex.Message));
            return new Library.Interface.SourceEntrySkippedException(Strings.ContentNotDownloadable(description, ex.Message), ex);
        }

        if (IsContentGone(ex))
        {
            Log.WriteVerboseMessage(LOGTAG, "ContentGone", ex, Strings.ContentGone(description, ex.Message));
            return new Library.Interface.SourceEntrySkippedException(Strings.ContentGone(description, ex.Message), ex);
        }

        return ex;
    }

    /// <summary>
    /// Core distinction: distinguish Google's transient throttling signals from permanent
    /// 4xx responses.
    ///
    /// Logic matrix:
    /// <code>
    /// daily reason (dailyLimitExceeded / dailyLimitExceededUnreg)
    ///   or "per day" in message -> NOT retryable
    /// 429               -> retryable
    /// 500-599           -> retryable
    /// 403 Forbidden     + any rate-limit reason -> retryable
    ///                   + "Quota exceeded" in message -> retryable
    ///                   + "rate limit exceeded" in message -> retryable
    ///                   + anything else -> NOT retryable (real permission denial)
    /// other status      -> NOT retryable
    /// </code>
    /// https://developers.google.com/gmail/api/v1/reference/Status
    /// </summary>
    public static bool IsRetryable(HttpStatusCode statusCode, IEnumerable<string> reasons, string? message)
    {
        // Empty reasons are removed and the sequence is materialised once, because it is scanned
        // up to twice below.
        var reasonList = reasons.Where(r => !string.IsNullOrEmpty(r)).ToList();
        message ??= "";

        // Daily-quota exhaustion isn't something retrying inside this window will fix; leave it
        // for the next run after the daily quota resets rather than burning a backup
        // run on guaranteed failures. The message is scanned too, because some responses
        // carry no structured reasons.
        if (reasonList.Any(DAILY_LIMIT_REASONS.Contains)
            || message.Contains("per day", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Any code of 500 or above counts as retryable here, including values above 599 cast in
        // from an int. A 429 or 5xx that carries a daily-limit reason has already returned false
        // above, so this check has to stay after the daily one.
        if (statusCode is HttpStatusCode.TooManyRequests or >= HttpStatusCode.InternalServerError)
            return true;

        // From here on only a 403 can be retryable; other 4xx codes such as 400, 401 and 404
        // return false.
        if (statusCode is not HttpStatusCode.Forbidden)
            return false;

        // Drive REST reasons (userRateLimitExceeded, rateLimitExceeded) and Google's shared
        // reason set (quotaExceeded) are all matched against the structured
        // error.errors[].reason field.
        // https://cloud.google.com/apis/design/errors
        // https://developers.google.com/workspace/drive/api/guides/handle-errors
        if (reasonList.Any(RATE_LIMIT_REASONS.Contains))
            return true;

        // This is a text fallback for 403s that carry no recognised reason. It matches English
        // wording only.
        if (message.Contains("Quota exceeded", StringComparison.OrdinalIgnoreCase)
            || message.Contains("rate limit exceeded", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Convenience overload for the download path, which already has the typed
    /// <see cref="RequestError"/> from <c>ThrowOnError(out RequestError)</c>.
    /// </summary>
    public static bool IsRetryable(RequestError error)
    {
        // Prefer Error.Errors when populated; fall back to the body text otherwise.
        var reasons = (error.Errors ?? [])
            .Select(e => e.Reason ?? "")
            .ToList();
        string? message = error.Message;

        // The body is parsed only when Errors is null or empty. An Errors entry with a null Reason
        // still counts here as an empty reason, so the body is then left unread.
        if (reasons.Count == 0 && !string.IsNullOrEmpty(error.ErrorResponseContent))
        {
            var (body, msg) = ParseErrorBody(error.ErrorResponseContent);
            // Body reasons replace the empty list outright. They include the top-level status as
            // well as errors[] and details[] reasons.
            reasons = [.. body];
            // A message already on the RequestError wins; the body's message only fills a null.
            message ??= msg;
        }

        // The int Code is cast directly. A code with no named HttpStatusCode value (such as 0)
        // falls through to "other status" unless it is 500 or higher.
        return IsRetryable(
            (HttpStatusCode)error.Code,
            reasons,
            message);
    }

    /// <summary>
    /// Pulls <c>error.errors[].reason</c> and <c>error.message</c> out of a Google API error body.
    ///
    /// google-api-dotnet-client first tries to deserialise the body as a proper
    /// <c>GoogleError</c> envelope, and only populates <c>RequestError.Errors</c>
    /// when deserialisation succeeds. When Errors ends up empty, <c>Error.ErrorResponseContent</c>
    /// still holds the raw JSON body. Parsing it here closes that gap so
    /// <see cref="IsRetryable(RequestError)"/> can make the right call on reason-based
    /// retryability instead of falling through to message-text heuristics.
    /// https://developers.google.com/gmail/api/v1/reference/Status
    /// </summary>
    public static (IReadOnlyList<string> Reasons, string? Message) ParseErrorBody(string? body)
    {
        // An empty or whitespace body gives a null message. An unparseable or non-envelope body
        // gives the raw body as the message instead.
        if (string.IsNullOrWhiteSpace(body))
            return ([], null);

        var reasons = new List<string>();
        string? message = null;

        try
        {
            using var doc = JsonDocument.Parse(body);
            // A body that is JSON but not an {"error": ...} envelope is returned whole as the
            // message, so callers' text matching still sees it.
            if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty("error", out var root))
                return ([], body);

            // When "error" is a bare string, that string itself becomes the message.
            if (root.ValueKind is JsonValueKind.String)
                return ([], root.GetString());
            if (root.ValueKind is not JsonValueKind.Object)
                return ([], body);

            if (root.TryGetProperty("message", out var messageElement)
                && messageElement.ValueKind == JsonValueKind.String)
            {
                message = messageElement.GetString();
            }

            // Modern Google error payloads also put a machine-readable `status` right on
            // `error` (e.g. "RATE_LIMIT_EXCEEDED", "UNAVAILABLE"). Scrape it alongside `reason`.
            if (root.TryGetProperty("status", out var statusElement)
                && statusElement.ValueKind == JsonValueKind.String)
            {
                // For example,
                // {"error":{"status":"RESOURCE_EXHAUSTED","errors":[{"reason":"rateLimitExceeded"}]}}
                // yields ["RESOURCE_EXHAUSTED", "rateLimitExceeded"]. Both are in
                // RATE_LIMIT_REASONS.
                reasons.Add(statusElement.GetString() ?? "");
            }

            // V1 errors return `error.errors[].reason`. V2 (google.rpc.Status) returns
            // `error.details[].reason`.
            // https://developers.google.com/drive/api/v2/handle-errors
            // https://cloud.google.com/apis/design/errors
            foreach (var collectionKey in new[] { "errors", "details" })
            {
                if (root.TryGetProperty(collectionKey, out var errorsElement)
                    && errorsElement.ValueKind == JsonValueKind.Array)
                {
                    foreach (var entry in errorsElement.EnumerateArray())
                    {
                        if (entry.ValueKind == JsonValueKind.Object
                            && entry.TryGetProperty("reason", out var reasonElement)
                            && reasonElement.ValueKind == JsonValueKind.String)
                        {
                            reasons.Add(reasonElement.GetString() ?? "");
                        }
                    }
                }
            }
        }
        catch (JsonException)
        {
            // Unparseable body - leave {Reasons} empty and let the caller fall back to message text.
            return ([], body);
        }

        // Empty entries from null GetString results are dropped, so callers never match against
        // "".
        return (reasons.Where(r => !string.IsNullOrEmpty(r)).ToList(), message);
    }

    /// <summary>
    /// Drive REST reasons (userRateLimitExceeded, rateLimitExceeded) and the shared Google
    /// API rate-limit status / reason codes (RATE_LIMIT_EXCEEDED, RESOURCE_EXHAUSTED).
    /// Keyed off the structured `error.errors[].reason` field on the response, which is
    /// language-stable.
    /// https://developers.google.com/drive/api/guides/limits
    /// https://developers.google.com/gmail/api/v1/reference/Status
    /// </summary>
    private static readonly HashSet<string> RATE_LIMIT_REASONS = new(StringComparer.OrdinalIgnoreCase)
    {
        "rateLimitExceeded",
        "userRateLimitExceeded",
        // Directory admin-API equivalent; surfaces at sustained request rates and is
        // retry-safe with bounded backoff.
        // https://developers.google.com/workspace/admin/directory/v1/limits
        "quotaExceeded",
        // People API rate-limit trips; classify as retryable like the rate-limit family.
        // https://developers.google.com/people/v1/quota
        "RATE_LIMIT_EXCEEDED",
        "RESOURCE_EXHAUSTED"
    };

    /// <summary>
    /// Google's daily-quota exhaustion reasons. Unlike the per-minute rate limits above,
    /// these can't recover within the same backup window (the quota resets at midnight
    /// Pacific) so retrying just burns through the job's retry budget with guaranteed
    /// 403s before the backup ends anyway - better to let today's run fail and tomorrow's
    /// start from a fresh quota.
    /// https://developers.google.com/drive/api/guides/limits
    /// https://developers.google.com/gmail/api/v1/reference/Status
    /// </summary>
    private static readonly HashSet<string> DAILY_LIMIT_REASONS = new(StringComparer.OrdinalIgnoreCase)
    {
        "dailyLimitExceeded",
        "dailyLimitExceededUnreg"
    };
}
