using Google.Apis.Http;

using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Lornevex.Proprietary.GoogleWorkspace;

/// <summary>
/// Places a timeout on each single request sent through a <see cref="Google.Apis.Http.ConfigurableHttpClient"/>.
/// </summary>
/// <remarks>
/// <para>
/// The handler is inserted directly below the client's <see cref="ConfigurableMessageHandler"/>,
/// so each attempt that handler sends gets its own timeout.
/// </para>
/// <para>
/// A timeout is reported as an <see cref="HttpRequestException"/> rather than as a cancellation,
/// so callers can treat it like any other failed request.
/// </para>
/// </remarks>
internal sealed class PerAttemptTimeoutHandler : DelegatingHandler
{
    private readonly TimeSpan _timeout;

    /// <summary>
    /// A zero, negative or infinite timeout disables the ceiling.
    /// </summary>
    public PerAttemptTimeoutHandler(HttpMessageHandler innerHandler, TimeSpan timeout)
        : base(innerHandler)
    {
        _timeout = timeout;
    }

    /// <summary>
    /// The ceiling placed on each attempt.
    /// </summary>
    public TimeSpan AttemptTimeout => _timeout;

    /// <summary>
    /// Places the ceiling in the client's message handler chain.
    /// </summary>
    public static void Install(ConfigurableHttpClient httpClient, TimeSpan timeout)
    {
        // The client itself must not time out; the per-attempt handler does that.
        httpClient.Timeout = Timeout.InfiniteTimeSpan;

        // The client's top handler is a DelegatingHandler; inserting beneath it means every
        // retry it sends passes through this handler.
        var innerHandler = httpClient.MessageHandler.InnerHandler
            ?? throw new InvalidOperationException("The service client has no handler to send its requests through");

        httpClient.MessageHandler.InnerHandler = new PerAttemptTimeoutHandler(innerHandler, timeout);
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Not applicable: nothing to bound, or the ceiling has been removed.
        if (_timeout <= TimeSpan.Zero || _timeout == Timeout.InfiniteTimeSpan)
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

        // Linking keeps the caller's cancellation working, and each attempt gets a fresh source,
        // so a retry starts with the full ceiling.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The clock starts here, per attempt, not when the logical request began.
        timeoutSource.CancelAfter(_timeout);

        // If the caller's token is not cancelled, the cancellation came from the ceiling, so it is
        // rethrown as an HttpRequestException and the caller's own cancellation passes through
        // unchanged.
        try
        {
            return await base.SendAsync(request, timeoutSource.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // Not the caller's token: our own ceiling.
            throw new HttpRequestException($"The request {request.RequestUri?.AbsolutePath} received no response within {_timeout}",
                new TimeoutException($"No response within {_timeout}", ex));
        }
    }
}
