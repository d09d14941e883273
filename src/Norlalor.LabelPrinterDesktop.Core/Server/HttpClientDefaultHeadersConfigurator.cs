/*
 * Registers the default headers on every client made by the HTTP client factory. It adds an action
 * that runs against each new client's DefaultRequestHeaders.
 */
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Options;

namespace Norlalor.LabelPrinterDesktop.Core.Server;

public class HttpClientDefaultHeadersConfigurator : IConfigureNamedOptions<HttpClientFactoryOptions>
{
    private readonly HeadersManager _headersManager;

    public HttpClientDefaultHeadersConfigurator(HeadersManager headersManager)
    {
        _headersManager = headersManager;
    }

    public void Configure(HttpClientFactoryOptions options)
    {
        options.HttpClientActions.Add(client =>
        {
            _headersManager.AddDefaultHeaders(client.DefaultRequestHeaders);
        });
    }

    /// <summary>
    /// The client name is ignored, so named clients get the same headers as the default client.
    /// </summary>
    public void Configure(string? _, HttpClientFactoryOptions options) => Configure(options);
}
