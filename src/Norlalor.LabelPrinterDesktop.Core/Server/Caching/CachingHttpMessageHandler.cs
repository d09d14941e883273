using Norlalor.LabelPrinterDesktop.Core.Common;
using Microsoft.Extensions.Caching.Memory;

namespace Norlalor.LabelPrinterDesktop.Core.Server.Caching;

/// <summary>
/// Caches successful GET responses in memory, keyed by request URI. A stale entry is revalidated
/// upstream with its ETag before it is returned.
/// </summary>
public class CachingHttpMessageHandler : DelegatingHandler
{
    private IMemoryCache cache;
    private IClock clock;

    public CachingHttpMessageHandler(IMemoryCache cache, IClock clock)
    {
        this.cache = cache;
        this.clock = clock;
    }

#if NET
    /// <summary>
    /// The synchronous path blocks on the async path, so both go through the same caching logic.
    /// </summary>
    protected override HttpResponseMessage Send(
        HttpRequestMessage request,
        CancellationToken ct
    )
    {
        return SendAsync(request, ct).Result;
    }
#endif

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken ct
    )
    {
        // Non-GET requests and cache misses go upstream, and only then may the response be stored.
        return await GetCachedResponseOrDefault(request, ct) ?? await GetUpstreamResponse(request, ct);
    }

    /// <summary>
    /// Gets cached response, if exists. If cache is stale, will Revalidate.
    /// Returns null if cache does not exist.
    /// </summary>
    /// <param name="request">The HTTP request message to send.</param>
    /// <param name="ct">A cancellation token to cancel the asynchronous operation.</param>
    /// <returns>The HTTP response message. If the requested uri cache is stale, will return new response. If cache does not exist, returns null.</returns>
    private async Task<HttpResponseMessage?> GetCachedResponseOrDefault(
        HttpRequestMessage request,
        CancellationToken ct
    )
    {
        if (!IsCacheableRequest(request))
        {
            return null;
        }

        var uri = request.GetRequestUriOrThrow();

        if (
            !cache.TryGetValue<HttpResponseCacheContainer>(uri, out var container)
            || container == null
        )
        {
            return null;
        }

        // StaleAfter is the stored time plus max-age. With no max-age, every hit is stale and
        // sends a revalidation request.
        if (clock.UtcNow > container.StaleAfter)
        {
            await Revalidate(request, container, ct);
        }

        // Every hit builds a new HttpResponseMessage from the container, so the caller never holds
        // the cached object itself.
        return container.AsHttpResponseMessage();
    }

    private async Task Revalidate(
        HttpRequestMessage request,
        HttpResponseCacheContainer container,
        CancellationToken ct
    )
    {
        // Add ETag to request
        if (container.ETag != null)
        {
            // The conditional header is added to the caller's own request object, which is then
            // sent upstream.
            request.Headers.IfNoneMatch.Add(new System.Net.Http.Headers.EntityTagHeaderValue(container.ETag));
        }

        // Call source; the reply is disposed once read, as only the container is returned.
        using var newResponse = await base.SendAsync(request, ct);

        // A 304 keeps the cached status and body, and only headers and the freshness time change.
        // Any other non-200 reply leaves the container untouched, and the old cached response is
        // still returned.
        if (newResponse.StatusCode == System.Net.HttpStatusCode.NotModified)
        {
            // Just update date time if not modified
            container.SetHeaders(newResponse.Headers);
            container.UpdateDateTime(clock.UtcNow);
        }
        else if (IsCacheableResponse(newResponse))
        {
            // Update all and refresh expiration
            container.SetStatus(newResponse.StatusCode);
            container.SetHeaders(newResponse.Headers);
            container.UpdateDateTime(clock.UtcNow);
            await container.SetContent(newResponse.Content, ct);
        }
    }

    private async Task<HttpResponseMessage> GetUpstreamResponse(
        HttpRequestMessage request,
        CancellationToken ct
    )
    {
        var upstreamResponse = await base.SendAsync(request, ct);

        if (IsCacheableRequest(request) && IsCacheableResponse(upstreamResponse))
        {
            await StoreResponse(request, upstreamResponse, ct);
        }

        return upstreamResponse;
    }

    private static bool IsCacheableRequest(HttpRequestMessage request)
    {
        return request.Method == HttpMethod.Get;
    }

    private static bool IsCacheableResponse(HttpResponseMessage response)
    {
        return response.StatusCode == System.Net.HttpStatusCode.OK;
    }

    private async Task StoreResponse(
        HttpRequestMessage request,
        HttpResponseMessage response,
        CancellationToken ct
    )
    {
        var container = new HttpResponseCacheContainer(clock.UtcNow);
        container.SetStatus(response.StatusCode);
        container.SetHeaders(response.Headers);
        await container.SetContent(response.Content, ct);

        var uri = request.GetRequestUriOrThrow();
        // With max-age 600 s the entry is dropped after 40 minutes without a read. With no max-age
        // it is 1 hour × 4 = 4 hours. Revalidation updates the container in place and keeps this
        // expiration.
        var lifetime = response.Headers.CacheControl?.MaxAge ?? TimeSpan.FromHours(1);
        cache.Set(uri, container, new MemoryCacheEntryOptions().SetSlidingExpiration(TimeSpan.FromTicks(lifetime.Ticks * 4)));
    }
}
