/*
 * Posts an object as JSON, disposes the response without reading its body, and throws unless the
 * status code is a success.
 */
using System.Net.Http.Json;

namespace Norlalor.LabelPrinter.Client;

internal static class HttpClientExtensions
{
    public static async Task PostJson<T>(this HttpClient httpClient, string requestUri, T request, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        using var responseMessage = await httpClient
            .PostAsync(requestUri, JsonContent.Create(request), ct);

        responseMessage.EnsureSuccessStatusCode();
    }
}
