/*
 * Turns a pending HTTP response into a deserialized JSON body. It maps a 401 reply to
 * AuthTokenRejectedException, so callers can tell a rejected token apart from other HTTP failures.
 */
using Norlalor.LabelPrinterDesktop.Core.Server.Auth;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Norlalor.LabelPrinterDesktop.Core.Server;

public static class HttpResponseMessageExtensions
{
    /// <summary>
    /// Extends the Task rather than the response, so it can be chained straight onto SendAsync; the
    /// token is applied to reading the body, not to awaiting the response.
    /// </summary>
    public static async Task<T> ReadResponseAsJson<T>(this Task<HttpResponseMessage> responseTask, JsonSerializerOptions options, CancellationToken ct = default)
    {
        var response = await responseTask;
        // Must run before EnsureSuccessStatusCode; otherwise a 401 would surface as a plain
        // HttpRequestException.
        ThrowIfAuthTokenRejected(response);
        response.EnsureSuccessStatusCode();
        var result = await response.Content.ReadFromJsonAsync<T>(options, ct);
        // A body that deserializes to null, such as the JSON literal null, is treated as an error
        // rather than returned.
        if (result is null)
        {
            throw new InvalidOperationException($"{typeof(T)} expected, but null was found");
        }

        return result;
    }

    private static void ThrowIfAuthTokenRejected(this HttpResponseMessage response)
    {
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new AuthTokenRejectedException($"Server responded with {(int)HttpStatusCode.Unauthorized}");
        }
    }
}
