using System.Net;
using Lornevex.Library.Logging;
using Google;
using Google.Apis.Http;
using Google.Apis.Util;

namespace Lornevex.Proprietary.GoogleWorkspace;

/// <summary>
/// Retries Google API requests that fail for a transient reason.
/// </summary>
/// <remarks>
/// <para>
/// This handler covers failures that require nothing more than the built-in retry machinery,
/// which is what <see cref="Install"/> sets up:
/// </para>
/// <list type="bullet">
///   <item><description>
///     Transport failures (<see cref="Google.Apis.Http.IHttpExceptionHandler"/>), such as a
///     connection reset by the server or a timeout.
///   </description></item>
///   <item><description>
///     The server inviting a retry: 429 and any 5xx, along with HTTP 403 where the body says the
///     failure is transient (<c>rateLimitExceeded</c>, <c>userRateLimitExceeded</c>,
///     <c>backendError</c>, ...). Checking is done asynchronously (<see cref="IsRetryableResponseAsync"/>)
///     because the body is read from the response content, which must be buffered first; the
///     response is otherwise left for the caller to consume.
///   </description></item>
/// </list>
/// </remarks>
internal class GoogleRetryHandler : BackOffHandler
{
    /// <summary>
    /// Request attempts used when failures are retried: the request and up to <c>NumTries - 1</c> retries.
    /// <see cref="Install"/> sets <see cref="Google.Apis.Http.ConfigurableMessageHandler.NumTries"/> to this value.
    /// </summary>
    public const int NumTries = 10;
    private static readonly string LOGTAG = Log.LogTagFromType<GoogleRetryHandler>();
    /// <summary>Maximum time spent waiting before a single retry.</summary>
    public static readonly TimeSpan MaxWait = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The back-off starts from 250 ms and grows exponentially across up to NumTries retries. Waits
    /// that would go past MaxWait end the retrying.
    /// </summary>
    public static IBackOff CreateBackOff()
        => new ExponentialBackOff(TimeSpan.FromMilliseconds(250), NumTries);

    public static GoogleRetryHandler CreateDefault()
        => new GoogleRetryHandler(CreateBackOff());

    /// <summary>
    /// Configures a client's message handler so that the built-in retry machinery (429 / 5xx, 403
    /// with a transient reason, and transport failures) uses this handler's back-off, and registers
    /// this handler for the failures that machinery leaves to it.
    /// </summary>
    public static void Install(ConfigurableHttpClient httpClient)
    {
        var handler = CreateDefault();
        // NumTries caps the total attempts at 10. This includes the first one, so a request is
        // retried at most 9 times.
        httpClient.MessageHandler.NumTries = NumTries;
        // The handler is registered for unsuccessful responses and also for transport exceptions,
        // so the same back-off applies to both kinds of failure.
        httpClient.MessageHandler.AddUnsuccessfulResponseHandler(handler);
        httpClient.MessageHandler.AddExceptionHandler(handler);
    }

    public GoogleRetryHandler(IBackOff backOff)
        : base(new BackOffHandler.Initializer(backOff) { MaxTimeSpan = MaxWait })
    {
    }

    public override async Task<bool> HandleResponseAsync(HandleUnsuccessfulResponseArgs args)
    {
        var statusCode = args.Response.StatusCode;

        // Requests that cannot be replayed are never retried, even when the failure is transient.
        if (!args.SupportsRetry)
            return false;

        if (!await IsRetryableResponseAsync(args.Response, args.CancellationToken).ConfigureAwait(false))
            return false;

        // The retry is abandoned when the back-off returns a negative value or one above
        // MaxTimeSpan, which is MaxWait.
        var delay = BackOff.GetNextBackOff(args.CurrentFailedTry);
        if (delay < TimeSpan.Zero || delay > MaxTimeSpan)
            return false;

        Log.WriteInformationMessage(LOGTAG, "GoogleApiRetry",
            Strings.GoogleApiRetry(
                args.Response.RequestMessage?.RequestUri?.AbsolutePath ?? "",
                (int)statusCode,
                args.CurrentFailedTry,
                delay));

        await Wait(delay, args.CancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Reads the body and decides whether the response is worth retrying.
    /// A 401 (stale token) and 400 (malformed request) will never succeed on replay, so they are
    /// left to the caller; anything explicitly described as transient by the server is retried.
    /// </summary>
    public static async Task<bool> IsRetryableResponseAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var statusCode = response.StatusCode;

        // Only 403, 429 and 5xx can be retryable. Every other status, including 400 and 401,
        // returns false here without the body being read.
        if (statusCode != HttpStatusCode.Forbidden &&
            statusCode != HttpStatusCode.TooManyRequests &&
            (int)statusCode < 500)
        {
            return false;
        }

        string? body = null;
        if (response.Content is not null)
        {
            try
            {
                // The body is buffered before it is read, so the caller can still read it after
                // this check. A read failure leaves the body null, and the decision then rests on
                // the status alone.
                await response.Content.LoadIntoBufferAsync(cancellationToken).ConfigureAwait(false);
                body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
            }
        }

        var (reasons, message) = GoogleServiceErrors.ParseErrorBody(body);
        return GoogleServiceErrors.IsRetryable(statusCode, reasons, message);
    }
}
