/*
 * Fetches template info for one template id from a given server. The auth token goes as a header
 * on this request alone, and the JSON response is read with the serializer options meant for HTTP
 * clients.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Norlalor.LabelPrinterDesktop.Core.Common;
using Norlalor.LabelPrinterDesktop.Core.Rendering;

namespace Norlalor.LabelPrinterDesktop.Core.Server;

public class TemplatesClient : ITemplatesClient
{
    private readonly HttpClient _httpClient;
    private readonly JsonSerializerOptions _jsonSerializerOptions;

    public TemplatesClient(HttpClient httpClient, JsonSerializerOptionsProvider jsonSerializerOptionsProvider)
    {
        _httpClient = httpClient;
        _jsonSerializerOptions = jsonSerializerOptionsProvider.ForHttpClient();
    }

    public async Task<TemplateInfo?> GetTemplateInfo(Uri serverBaseUri, string templateId, string authToken, CancellationToken ct)
    {
        // The leading slash drops any path on the server base URI, so templates are always
        // addressed from the host root.
        var uri = new Uri(serverBaseUri, $"/templates/{templateId}");
        
        var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.Add(Constants.HeaderNames.AuthToken, authToken);
        
        // There can be an issue with getting TemplateInfo but it should be logged on the server side
        return await _httpClient.SendAsync(request, ct).ReadResponseAsJson<TemplateInfo>(_jsonSerializerOptions, ct);
    }
}
