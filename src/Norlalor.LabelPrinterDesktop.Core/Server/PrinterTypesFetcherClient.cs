/*
 * Sends one authenticated GET to the server's printer-types endpoint and returns the printer types
 * from the response. Status handling and JSON reading are delegated to ReadResponseAsJson, using
 * the camelCase options.
 */
using Norlalor.LabelPrinter.Contracts.Clients;
using Norlalor.LabelPrinterDesktop.Core.Common;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Norlalor.LabelPrinterDesktop.Core.Server;

public class PrinterTypesFetcherClient : IPrinterTypesFetcherClient
{
    private readonly HttpClient _httpClient;
    private readonly System.Text.Json.JsonSerializerOptions _jsonSerializerOptions;

    public PrinterTypesFetcherClient(HttpClient httpClient, JsonSerializerOptionsProvider jsonSerializerOptionsProvider)
    {
        _httpClient = httpClient;
        _jsonSerializerOptions = jsonSerializerOptionsProvider.ForHttpClient();
    }

    public async Task<PrinterType[]> GetPrinterTypes(Uri serverBaseUri, string authToken, CancellationToken ct)
    {
        var uri = new Uri(serverBaseUri, "/printer-types");
        var msg = new HttpRequestMessage(HttpMethod.Get, uri);
        msg.Headers.Add(Constants.HeaderNames.AuthToken, authToken);
        // A 401 reply surfaces as AuthTokenRejectedException, which the fetcher uses to reset the
        // token.
        var response = await _httpClient.SendAsync(msg, ct).ReadResponseAsJson<GetPrinterTypesResponse>(_jsonSerializerOptions, ct);
        return response.PrinterTypes;
    }
}
