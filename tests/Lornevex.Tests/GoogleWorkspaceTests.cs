/*
 * Tests how the Google Workspace provider handles API errors, HTTP retries and the organizational
 * unit tree. GoogleServiceErrors decides from status, reasons and message whether a failure is
 * retryable, a disabled service, an expired sync token or a refused download. The HTTP tests drive
 * the retry and per-attempt timeout handlers through a scripted message handler. OrgUnitNode.Build
 * is checked to nest units and to place users and shared drives in them.
 */
using System.Net;
using Drive = Google.Apis.Drive.v3.Data.Drive;
using Google;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Http;
using Google.Apis.Requests;
using Lornevex.Library.Interface;
using Lornevex.Proprietary.GoogleWorkspace;
using Lornevex.Proprietary.GoogleWorkspace.SourceItems;

namespace Lornevex.Tests;

public class GoogleServiceErrorsTests
{
    /// <summary>
    /// Builds an exception with a status and a RequestError carrying the same code, plus optional
    /// reasons and an optional raw body. Leaving reasons null makes Errors null, which exercises
    /// the fallback on the raw body.
    /// </summary>
    private static GoogleApiException Error(HttpStatusCode status, string message = "failed", string[] reasons = null, string body = null)
        => new("drive", message)
        {
            HttpStatusCode = status,
            Error = new RequestError
            {
                Code = (int)status,
                Errors = reasons?.Select(r => new SingleError { Reason = r }).ToList(),
                ErrorResponseContent = body,
            },
        };

    /// <summary>
    /// The rows state that 429 and 503 are retried unless a reason or message signals a daily
    /// quota. A 403 is retried only for a rate-limit or quota reason or message, never for a
    /// permission error. A rate-limit reason on a 400 is not retried.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.TooManyRequests, "", "", true)]
    [InlineData(HttpStatusCode.ServiceUnavailable, "", "", true)]
    [InlineData(HttpStatusCode.TooManyRequests, "dailyLimitExceeded", "", false)]
    [InlineData(HttpStatusCode.ServiceUnavailable, "", "Queries per day exhausted", false)]
    [InlineData(HttpStatusCode.Forbidden, "userRateLimitExceeded", "", true)]
    [InlineData(HttpStatusCode.Forbidden, "", "Rate Limit Exceeded", true)]
    [InlineData(HttpStatusCode.Forbidden, "", "Quota exceeded for quota metric", true)]
    [InlineData(HttpStatusCode.Forbidden, "insufficientPermissions", "The caller does not have permission", false)]
    [InlineData(HttpStatusCode.BadRequest, "rateLimitExceeded", "", false)]
    public void RetryableMatrix(HttpStatusCode status, string reason, string message, bool retryable)
        => Assert.Equal(retryable, GoogleServiceErrors.IsRetryable(status, [reason], message));

    [Fact]
    public void RequestErrorFallsBackOnTheRawBody()
    {
        // With no parsed Errors, the rateLimitExceeded reason in the raw body makes a 403
        // retryable.
        var body = """{"error":{"code":403,"message":"slow down","errors":[{"reason":"rateLimitExceeded"}]}}""";
        Assert.True(GoogleServiceErrors.IsRetryable(new RequestError { Code = 403, ErrorResponseContent = body }));
        // Parsed Errors take precedence over the body: a forbidden reason keeps the same 403
        // non-retryable despite that body.
        Assert.False(GoogleServiceErrors.IsRetryable(new RequestError { Code = 403, Errors = [new SingleError { Reason = "forbidden" }], ErrorResponseContent = body }));
    }

    [Fact]
    public void ParseErrorBodyShapes()
    {
        // None of these bodies yield reasons. Blank text gives a null message, text that is not a
        // JSON object is returned whole as the message, and an error given as a plain string
        // becomes the message.
        foreach (var (body, expected) in new[] { (" ", null), ("not json", "not json"), ("[1]", "[1]"), ("""{"error":"invalid_grant"}""", "invalid_grant") })
        {
            var parsed = GoogleServiceErrors.ParseErrorBody(body);
            Assert.Empty(parsed.Reasons);
            Assert.Equal(expected, parsed.Message);
        }

        var (reasons, message) = GoogleServiceErrors.ParseErrorBody(
            """{"error":{"message":"m","status":"RESOURCE_EXHAUSTED","errors":[{"reason":"a"},{"x":1}],"details":[{"reason":"b"}]}}""");
        // Reasons are collected in the order status, then errors[].reason, then details[].reason,
        // and entries without a reason are skipped.
        Assert.Equal(["RESOURCE_EXHAUSTED", "a", "b"], reasons);
        Assert.Equal("m", message);
    }

    [Fact]
    public void ServiceNotAvailableForUserPerService()
    {
        // Calendar counts as unavailable on a notACalendarUser reason or a sign-up message, but
        // not on a plain forbidden reason.
        Assert.True(GoogleServiceErrors.IsServiceNotAvailableForUser(Error(HttpStatusCode.Forbidden, reasons: ["notACalendarUser"]), SourceItemType.UserCalendar));
        Assert.True(GoogleServiceErrors.IsServiceNotAvailableForUser(Error(HttpStatusCode.Forbidden, "The user must be signed up for Google Calendar."), SourceItemType.UserCalendar));
        Assert.False(GoogleServiceErrors.IsServiceNotAvailableForUser(Error(HttpStatusCode.Forbidden, reasons: ["forbidden"]), SourceItemType.UserCalendar));
        // For Gmail the message counts on a 400 but not on a 404. For Tasks any Google 404 counts,
        // but a non-Google exception never does, whatever its text.
        Assert.True(GoogleServiceErrors.IsServiceNotAvailableForUser(Error(HttpStatusCode.BadRequest, "Mail service not enabled"), SourceItemType.UserGmail));
        Assert.False(GoogleServiceErrors.IsServiceNotAvailableForUser(Error(HttpStatusCode.NotFound, "Mail service not enabled"), SourceItemType.UserGmail));
        Assert.True(GoogleServiceErrors.IsServiceNotAvailableForUser(Error(HttpStatusCode.NotFound), SourceItemType.UserTasks));
        Assert.False(GoogleServiceErrors.IsServiceNotAvailableForUser(new IOException("404"), SourceItemType.UserTasks));
    }

    [Fact]
    public void PeopleSyncTokenExpiredOnlyOn400()
    {
        // The expired token is recognized from the parsed reasons or from the body's details, but
        // only with status 400; a 410 with the same reason does not count.
        Assert.True(GoogleServiceErrors.IsPeopleSyncTokenExpired(Error(HttpStatusCode.BadRequest, reasons: ["EXPIRED_SYNC_TOKEN"])));
        Assert.True(GoogleServiceErrors.IsPeopleSyncTokenExpired(Error(HttpStatusCode.BadRequest, body: """{"error":{"details":[{"reason":"EXPIRED_SYNC_TOKEN"}]}}""")));
        Assert.False(GoogleServiceErrors.IsPeopleSyncTokenExpired(Error(HttpStatusCode.Gone, reasons: ["EXPIRED_SYNC_TOKEN"])));
        Assert.False(GoogleServiceErrors.IsPeopleSyncTokenExpired(Error(HttpStatusCode.BadRequest, reasons: ["invalid"])));
    }

    [Fact]
    public void ContentRefusalBecomesAGap()
    {
        // An upper-case CANNOTDOWNLOADFILE in the body still matches. It becomes an access-denied
        // exception whose Reason holds the reason as cannotDownloadFile plus the restriction text,
        // and whose message names the file.
        var denied = Assert.IsType<SourceEntryAccessDeniedException>(
            GoogleServiceErrors.AsContentRefusal(Error(HttpStatusCode.Forbidden, body: """{"error":{"errors":[{"reason":"CANNOTDOWNLOADFILE"}]}}"""), "report.pdf"));
        Assert.Contains("cannotDownloadFile", denied.Reason);
        Assert.Contains("restricted", denied.Reason);
        Assert.Contains("report.pdf", denied.Message);

        // A 404 on content becomes FileNotFoundException.
        Assert.IsType<FileNotFoundException>(GoogleServiceErrors.AsContentRefusal(Error(HttpStatusCode.NotFound), "gone.pdf"));

        var other = Error(HttpStatusCode.Forbidden, reasons: ["exportSizeLimitExceeded"]);
        // An error that is not a refusal comes back as the very same instance, and
        // exportSizeLimitExceeded is recognized by its own check.
        Assert.Same(other, GoogleServiceErrors.AsContentRefusal(other, "big.doc"));
        Assert.True(GoogleServiceErrors.IsExportSizeLimitExceeded(other));
    }

    [Fact]
    public void RevisionRefusalBecomesASkip()
    {
        // A revision refusal named only in the message, or a 404, becomes a skip; a 500 is
        // returned unchanged.
        Assert.IsType<SourceEntrySkippedException>(GoogleServiceErrors.AsRevisionRefusal(Error(HttpStatusCode.Forbidden, "reason: cannotDownloadRevision"), "rev 3"));
        Assert.IsType<SourceEntrySkippedException>(GoogleServiceErrors.AsRevisionRefusal(Error(HttpStatusCode.NotFound), "rev 4"));
        var unknown = Error(HttpStatusCode.InternalServerError);
        Assert.Same(unknown, GoogleServiceErrors.AsRevisionRefusal(unknown, "rev 5"));
    }
}

public class GoogleHttpHandlerTests
{
    /// <summary>Answers each request with the next response of a list, after an optional delay.</summary>
    private sealed class ScriptedHandler(TimeSpan delay, params Func<HttpResponseMessage>[] responses) : HttpMessageHandler
    {
        public int Requests;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Interlocked.Increment numbers requests from 1, so request n gets responses[n-1], and
            // Requests ends as the attempt count that the tests assert.
            var next = responses[Interlocked.Increment(ref Requests) - 1];
            // The delay observes the cancellation token, so a per-attempt timeout can end it
            // early.
            await Task.Delay(delay, cancellationToken);
            return next();
        }
    }

    private static HttpResponseMessage Status(HttpStatusCode status) => new(status) { Content = new StringContent("{}") };

    [Fact]
    public async Task RetryHandlerRetriesA503ButNotA400()
    {
        var handler = new ScriptedHandler(TimeSpan.Zero, () => Status(HttpStatusCode.ServiceUnavailable), () => Status(HttpStatusCode.OK));
        var client = new ConfigurableHttpClient(new ConfigurableMessageHandler(handler));
        // After Install, one scripted 503 followed by a 200 must give a 200 after exactly 2
        // requests.
        GoogleRetryHandler.Install(client);

        var response = await client.GetAsync("https://example.invalid/drive/v3/files");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(2, handler.Requests);

        var refused = new ScriptedHandler(TimeSpan.Zero, () => Status(HttpStatusCode.BadRequest), () => Status(HttpStatusCode.OK));
        var refusedClient = new ConfigurableHttpClient(new ConfigurableMessageHandler(refused));
        GoogleRetryHandler.Install(refusedClient);
        Assert.Equal(HttpStatusCode.BadRequest, (await refusedClient.GetAsync("https://example.invalid/x")).StatusCode);
        // A 400 is returned as it is, after a single request.
        Assert.Equal(1, refused.Requests);
    }

    [Fact]
    public async Task SlowAttemptBecomesARequestFailure()
    {
        var slow = new ScriptedHandler(TimeSpan.FromSeconds(30), () => Status(HttpStatusCode.OK));
        var client = new ConfigurableHttpClient(new ConfigurableMessageHandler(slow));
        // A 100 ms limit per attempt against a 30 s scripted delay must surface as
        // HttpRequestException.
        PerAttemptTimeoutHandler.Install(client, TimeSpan.FromMilliseconds(100));
        await Assert.ThrowsAsync<HttpRequestException>(() => client.GetAsync("https://example.invalid/slow"));
    }
}

public class OrgUnitNodeTests
{
    [Fact]
    public void BuildNestsUnitsAndPlacesMembers()
    {
        // Units are given child first, with an id:-prefixed id, a plain id and an entry with an
        // empty path. The assertions show that order does not matter, that the prefix is dropped
        // from East's id, and that the empty-path entry does not become a child.
        OrgUnit[] units =
        [
            new() { OrgUnitPath = "/Sales/East", OrgUnitId = "id:2", Name = "East" },
            new() { OrgUnitPath = "/Sales", OrgUnitId = "1", Name = "Sales" },
            new() { OrgUnitPath = "", OrgUnitId = "9" },
        ];
        User[] users =
        [
            new() { PrimaryEmail = "deep@x", OrgUnitPath = "/Sales/East/Team" },
            new() { PrimaryEmail = "top@x" },
            new() { PrimaryEmail = "case@x", OrgUnitPath = "/sales" },
        ];
        Drive[] drives =
        [
            new() { Id = "d1", OrgUnitId = "id:1" },
            new() { Id = "d2", OrgUnitId = "2" },
            new() { Id = "d3", OrgUnitId = "unknown" },
            new() { Id = "d4" },
        ];

        var root = OrgUnitNode.Build(units, users, drives);

        var sales = Assert.Single(root.Children);
        var east = Assert.Single(sales.Children);
        Assert.Equal(("1", "/Sales", "2", "/Sales/East"), (sales.Id, sales.OrgUnitPath, east.Id, east.OrgUnitPath));
        Assert.Equal(["deep@x"], east.Users.Select(u => u.PrimaryEmail));
        Assert.Equal(["case@x"], sales.Users.Select(u => u.PrimaryEmail));
        Assert.Equal(["top@x"], root.Users.Select(u => u.PrimaryEmail));
        Assert.Equal(["d1"], sales.SharedDrives.Select(d => d.Id));
        Assert.Equal(["d2"], east.SharedDrives.Select(d => d.Id));
        Assert.Equal(["d3", "d4"], root.SharedDrives.Select(d => d.Id));
    }
}
