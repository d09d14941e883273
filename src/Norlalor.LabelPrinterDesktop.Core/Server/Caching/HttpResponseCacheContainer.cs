namespace Norlalor.LabelPrinterDesktop.Core.Server.Caching;

/// <summary>
/// Mutable snapshot of a response's status, headers and body. It lives in the memory cache and is
/// changed in place on revalidation.
/// </summary>
public class HttpResponseCacheContainer
{
    private DateTimeOffset createdAt;
    private System.Net.HttpStatusCode _statusCode;
    private System.Net.Http.Headers.HttpResponseHeaders? _headers;
    private byte[]? _content;

    public HttpResponseCacheContainer(DateTimeOffset createdAt)
    {
        this.createdAt = createdAt;
    }

    /// <summary>
    /// After this time the retrieved cache item will be considered stale.
    /// If MaxAge == null creation time will be returned which will always mark cache expired.
    /// </summary>
    public DateTimeOffset StaleAfter => createdAt + (_headers?.CacheControl?.MaxAge ?? TimeSpan.Zero);

    /// <summary>
    /// ETag header will be null when no cache available.
    /// </summary>
    public string? ETag => _headers?.ETag?.Tag;

    public HttpResponseMessage AsHttpResponseMessage()
    {
        var response = new HttpResponseMessage(_statusCode);
        SetContentToResponse(response);
        SetHeadersToResponse(response);
        return response;
    }

    public void SetStatus(System.Net.HttpStatusCode status)
    {
        _statusCode = status;
    }

    public void SetHeaders(System.Net.Http.Headers.HttpResponseHeaders headers)
    {
        // We need to create new HttpResponseHeaders, but there is no public constructor.
        // Accessing Headers property creates new instance.
        var copy = new HttpResponseMessage().Headers;
        // Entries are copied, so the cached headers do not depend on the upstream response object
        // after it is disposed. The copy is filled before it replaces the old one, so a concurrent
        // reader never enumerates a collection being filled.
        foreach (var h in headers)
        {
            copy.Add(h.Key, h.Value);
        }
        _headers = copy;
    }

    /// <summary>
    /// Resets the base of StaleAfter. For example, revalidated at 10:00 with max-age 60 s, it is
    /// stale again after 10:01.
    /// </summary>
    public void UpdateDateTime(DateTimeOffset newCreatedAt)
    {
        createdAt = newCreatedAt;
    }

    public async Task SetContent(HttpContent content, CancellationToken ct)
    {
        // The whole body is held in memory for as long as the entry lives.
        _content = await content.ReadAsByteArrayAsync(ct);
    }

    private void SetContentToResponse(HttpResponseMessage response)
    {
        if (_content != null)
        {
            // Only response-level headers are stored and restored. The rebuilt content starts with
            // no content headers of its own.
            response.Content = new ByteArrayContent(_content);
        }
    }

    private void SetHeadersToResponse(HttpResponseMessage response)
    {
        if (_headers == null)
        {
            return;
        }

        foreach (var h in _headers)
        {
            response.Headers.Add(h.Key, h.Value);
        }
    }
}
