namespace CalvaNix.Scanner.Check;

/// <summary>
/// What one request got back.
/// </summary>
/// <param name="Answered">False when the server could not be reached or did not answer in time.</param>
/// <param name="Status">The HTTP status, or null when nothing answered.</param>
/// <param name="ContentType">The media type the server gave, if any.</param>
/// <param name="BytesServed">The length the server announced for the body, if it gave one.</param>
/// <param name="Detail">Why nothing answered, or the reason phrase of the answer.</param>
public sealed record ProbeResult(bool Answered, int? Status, string? ContentType, long? BytesServed, string? Detail);

/// <summary>
/// Asks a web server whether it serves a URL, the way a visitor's browser would ask, without downloading the body:
/// a leftover archive can be gigabytes, and the headers already tell whether it is served.
///
/// Redirects are not followed, so a redirect reads as a redirect rather than as the page it leads to.
/// A network error or a timeout is an answer of its own (Answered false), never an exception, so one dead host does
/// not end a scan; only the caller's own cancellation throws.
/// </summary>
public sealed class HttpProbe : IDisposable
{
    private readonly HttpClient _client;

    public HttpProbe(TimeSpan timeout)
    {
        _client = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false }) { Timeout = timeout };
    }

    public async Task<ProbeResult> ProbeAsync(Uri uri, CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await _client
                .GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            return new ProbeResult(true, (int)response.StatusCode, response.Content.Headers.ContentType?.MediaType,
                response.Content.Headers.ContentLength, response.ReasonPhrase);
        }
        catch (HttpRequestException e)
        {
            return new ProbeResult(false, null, null, null, e.Message);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // HttpClient reports its own timeout as a cancellation; only the caller's token may end the scan.
            return new ProbeResult(false, null, null, null, $"no answer within {_client.Timeout.TotalSeconds:0} s");
        }
    }

    public void Dispose() => _client.Dispose();
}
