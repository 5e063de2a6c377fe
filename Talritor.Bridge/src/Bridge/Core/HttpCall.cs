namespace Bridge.Core;

/// <summary>One request to perform: method, an absolute URL, request headers,
/// an optional body, and a result-wide timeout. The whole answer counts against
/// the timeout, whether it is still head or already the body.</summary>
public sealed record HttpCall(
    string Method,
    Uri Url,
    IReadOnlyDictionary<string, string> Headers,
    byte[]? Body,
    TimeSpan Timeout);

/// <summary>One answer: the status and the body, exactly as they came off the wire.</summary>
public sealed record HttpAnswer(int Status, byte[] Body);

/// <summary>The real transport, backed by a long-lived <see cref="HttpClient"/>.
/// Proxies apply unless the URL is on loopback; loopback is always direct, so the
/// local test server is never reached through a proxy.</summary>
public sealed class HttpClientTransport : IHttpTransport, IDisposable
{
    /// <summary>The most an answer body may weigh by default: sixteen megabytes.</summary>
    public const long AnswerMax = 1L << 24;

    readonly HttpClient http;   // through the system proxies where set
    readonly HttpClient direct; // never through a proxy: the loopback address

    /// <summary>
    /// Both clients share one body limit and live as long as this object; Dispose releases both.
    /// </summary>
    public HttpClientTransport(long answerMax = AnswerMax)
    {
        http = Client(answerMax, proxy: true);
        direct = Client(answerMax, proxy: false);
    }

    static HttpClient Client(long answerMax, bool proxy) => new(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(15),
        UseProxy = proxy,
    })
    {
        // Each call carries its own cancellation; the client must not impose its own clock.
        Timeout = Timeout.InfiniteTimeSpan,
        MaxResponseContentBufferSize = answerMax,
    };

    /// <summary>Whether a URL answers on this very computer and is reached directly,
    /// never through a proxy: the loopback address.</summary>
    public static bool Direct(Uri url) => url.IsLoopback;

    public async Task<HttpAnswer> SendAsync(HttpCall call, CancellationToken cancel = default)
    {
        // The result-wide timeout counts the head and the body alike.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // Cancelling the linked source also ends the body read, so a slow body fails within the
        // same timeout as a slow head.
        limit.CancelAfter(call.Timeout);

        using var request = new HttpRequestMessage(new HttpMethod(call.Method), call.Url);
        if (call.Body is not null)
            request.Content = new ByteArrayContent(call.Body);
        foreach (var (name, value) in call.Headers)
        {
            if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
            {
                // A present content type goes to the body’s own headers; the content must
                // exist to carry it, so an empty one is made first when there is no body.
                request.Content ??= new ByteArrayContent([]);
                request.Content.Headers.ContentType =
                    System.Net.Http.Headers.MediaTypeHeaderValue.Parse(value);
            }
            else
            {
                // Headers go in unvalidated, so a value the stricter parser would refuse is still
                // sent as given.
                request.Headers.TryAddWithoutValidation(name, value);
            }
        }

        // Loopback goes through the client built without a proxy; every other host uses the client
        // that honours the system proxies.
        using var response = await (Direct(call.Url) ? direct : http)
            .SendAsync(request, limit.Token);
        var status = (int)response.StatusCode;
        // The body cannot exceed the buffer limit given to the client: sixteen megabytes by
        // default, so a larger answer fails instead of growing memory.
        var body = await response.Content.ReadAsByteArrayAsync(limit.Token);
        return new HttpAnswer(status, body);
    }

    public void Dispose()
    {
        http.Dispose();
        direct.Dispose();
    }
}
