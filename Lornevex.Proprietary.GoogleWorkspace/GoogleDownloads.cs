using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Lornevex.Library.Utility;
using Google;
using Google.Apis.Requests;
using Google.Apis.Services;

namespace Lornevex.Proprietary.GoogleWorkspace;

/// <summary>
/// Opens a <c>?alt=media</c> download for streaming, resuming transparently if it fails partway.
/// </summary>
/// <remarks>
/// The response body is read in chunks as it arrives instead of being buffered in memory, so a
/// large attachment does not have to fit in memory, and a failure part way through resumes the
/// download rather than starting again from byte zero.
/// </remarks>
internal static class GoogleDownloads
{
    /// <summary>
    /// Builds the download's address from <paramref name="request"/> and opens it with
    /// <see cref="OpenMediaAsync(IClientService,string,long?,TimeSpan,string,CancellationToken)"/>.
    /// </summary>
    public static Task<Stream> OpenMediaAsync(
        IClientServiceRequest request,
        long? expectedLength,
        TimeSpan readTimeout,
        string description,
        CancellationToken cancellationToken)
    {
        // The request message is built only to read its URI and is disposed straight away. Each
        // attempt then sends a fresh GET to that address.
        using var req = request.CreateRequest();
        return OpenMediaAsync(
            request.Service,
            req.RequestUri?.ToString() ?? throw new InvalidOperationException($"The request for {description} has no URL") ,
            expectedLength,
            readTimeout,
            description,
            cancellationToken);
    }

    /// <summary>
    /// Opens the download at <paramref name="url"/> and returns a stream over its content.
    /// </summary>
    /// <param name="service">
    /// The service the request was made with. Supplies the authenticated <see cref="HttpClient"/> for
    /// every attempt, and the deserialiser for an error response, which carries the detail the
    /// HTTP status alone does not.
    /// </param>
    /// <param name="url">The <c>?alt=media</c> address of the object.</param>
    /// <param name="expectedLength">
    /// The object's size if it is already known. If the length is still unknown once the download
    /// has opened, the content is drained into a temporary file so that its length is known after all.
    /// </param>
    /// <param name="readTimeout">
    /// How long the stream waits for the next chunk before it gives up on the connection and
    /// resumes the download.
    /// </param>
    public static Task<Stream> OpenMediaAsync(
        IClientService service,
        string url,
        long? expectedLength,
        TimeSpan readTimeout,
        string description,
        CancellationToken cancellationToken)
        => OpenMediaAsync(
            service.HttpClient,
            url,
            async (response, ct) =>
            {
                // Ensure the content is loaded for reading the error contents
                if (response.Content is not null)
                {
                    // The body is buffered so that DeserializeError and the later
                    // ReadAsStringAsync can both read it. A failure to buffer is ignored so that a
                    // status-only error still comes out.
                    try
                    {
                        await response.Content.LoadIntoBufferAsync(ct).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                    }
                }

                RequestError? error = null;
                try
                {
                    // A body that cannot be deserialised leaves error as null. The exception
                    // message then falls back to the status line below.
                    error = await service.DeserializeError(response).ConfigureAwait(false);
                }
                catch (GoogleApiException)
                {
                }

                // Gmail wraps an HTTP error for a media download in an array: [{"error": {...}}].
                // Where the body has something to say, lift it out rather than surfacing the
                // generic status line.
                if (string.IsNullOrWhiteSpace(error?.Message))
                {
                    var content = error?.ErrorResponseContent;
                    if (string.IsNullOrWhiteSpace(content) && response.Content is not null)
                    {
                        try
                        {
                            content = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                        }
                    }

                    var detail = ParseWrappedError(content);
                    if (detail is not null)
                    {
                        // A RequestError is created only when the wrapped body has a message, so
                        // its code comes from the HTTP status.
                        error ??= new RequestError { Code = (int)response.StatusCode };
                        error.Message = detail;
                    }
                }

                return new GoogleApiException(service.Name,
                        error?.ToString() ?? $"The request for {description} failed with status {(int)response.StatusCode} {response.StatusCode}")
                    { Error = error, HttpStatusCode = response.StatusCode };
            },
            expectedLength,
            readTimeout,
            description,
            cancellationToken);

    /// <summary>
    /// Returns null for anything but a JSON array whose first element has error.message as a
    /// non-blank string. For example,
    /// [{"error":{"message":"Quota","errors":[{"reason":"a"},{"reason":"a"}]}}] yields "Quota
    /// (reason: a)".
    /// </summary>
    private static string? ParseWrappedError(string? content)
    {
        if (string.IsNullOrWhiteSpace(content) || !content.TrimStart().StartsWith('['))
            return null;

        try
        {
            using var document = JsonDocument.Parse(content);
            // An empty array gives a default element whose kind is Undefined, which fails the
            // Object check below.
            var element = document.RootElement.EnumerateArray().FirstOrDefault();
            if (element.ValueKind != JsonValueKind.Object ||
                !element.TryGetProperty("error", out var error) ||
                !error.TryGetProperty("message", out var message) ||
                message.ValueKind != JsonValueKind.String ||
                string.IsNullOrWhiteSpace(message.GetString()))
            {
                return null;
            }

            // The typed "reasons" the detail message only paraphrases: userRateLimitExceeded,
            // rateLimitExceeded, quotaExceeded, dailyLimitExceeded and so on.
            var reasons = error.TryGetProperty("errors", out var details) && details.ValueKind == JsonValueKind.Array
                ? details.EnumerateArray()
                    .Select(element => element.TryGetProperty("reason", out var reason) && reason.ValueKind == JsonValueKind.String
                        ? reason.GetString()
                        : null)
                    .Where(reason => !string.IsNullOrEmpty(reason))
                    .Distinct()
                    .ToList()
                : [];

            // Duplicate reasons were removed above, so a reason repeated across several errors
            // entries is listed only once.
            return reasons.Count == 0
                ? message.GetString()!
                : $"{message.GetString()} (reason: {string.Join(", ", reasons)})";
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Opens a download with the given client, for objects that are reached by URL alone.
    /// </summary>
    /// <remarks>
    /// Same streaming and resume as <see cref="OpenMediaAsync(IClientService,string,long?,TimeSpan,string,CancellationToken)"/>,
    /// but an unsuccessful response is not turned into a <see cref="GoogleApiException"/>.
    /// </remarks>
    public static Task<Stream> OpenMediaAsync(
        HttpClient client,
        string url,
        long? expectedLength,
        TimeSpan readTimeout,
        string description,
        CancellationToken cancellationToken)
        => OpenMediaAsync(client, url, null, expectedLength, readTimeout, description, cancellationToken);

    private static async Task<Stream> OpenMediaAsync(
        HttpClient client,
        string url,
        Func<HttpResponseMessage, CancellationToken, Task<Exception>>? toError,
        long? expectedLength,
        TimeSpan readTimeout,
        string description,
        CancellationToken cancellationToken)
    {
        var stream = new ResumableHttpReadStream(
            async (offset, ct) =>
            {
                // A fresh request for every attempt, because an HttpRequestMessage cannot be sent
                // twice.
                var request = new HttpRequestMessage(HttpMethod.Get, url);

                // On a resume, the Range header asks only for the bytes from the offset onward. An
                // open-ended range such as bytes=1024- runs to the end of the object.
                if (offset > 0)
                    request.Headers.Range = new RangeHeaderValue(offset, null);

                // Reading the body is the stream's business, in chunks: taking the default
                // read-to-the-end semantics here is what would put the file back in memory.
                var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                // Without toError, an unsuccessful response is handed back as-is for the stream to
                // deal with.
                if (response.IsSuccessStatusCode || toError is null)
                    return response;

                // The response is disposed before the exception leaves, because the caller never
                // gets to see it.
                using (response)
                    throw await toError(response, ct).ConfigureAwait(false);
            },
            expectedLength,
            readTimeout,
            description);

        // Surface a failure before the caller has a stream to work with, which lets it tell a
        // download that could not be started apart from one that broke partway.
        try
        {
            await stream.EnsureOpenedAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // A stream that failed to open still owns the resume machinery, so it is disposed here
            // before the error is rethrown.
            stream.Dispose();
            throw;
        }

        if (stream.HasKnownLength)
        {
            // A known length of zero returns Stream.Null, so an empty object never holds on to a
            // connection.
            if (stream.Length == 0)
            {
                stream.Dispose();
                return Stream.Null;
            }

            return stream;
        }

        // The length is not known, so drain the download into a temporary file to learn it,
        // rather than keeping a body of any size in memory.
        using (stream)
        {
            // Once filled, the temporary file is returned in place of the network stream, which
            // the using block disposes. Its position is rewound so the caller reads from the first
            // byte.
            var tempStream = TempFileStream.Create();
            try
            {
                await stream.CopyToAsync(tempStream, cancellationToken).ConfigureAwait(false);

                tempStream.Position = 0;
            }
            catch
            {
                tempStream.Dispose();
                throw;
            }

            return tempStream;
        }
    }
}
