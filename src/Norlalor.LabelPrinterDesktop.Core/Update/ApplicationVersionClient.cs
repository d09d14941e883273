/*
 * Fetches version information from the server as XML and returns the version together with a
 * download of its archive that runs only when invoked.
 */
using Norlalor.LabelPrinterDesktop.Core.Server;
using System.Net.Http;
using System.Xml.Serialization;

namespace Norlalor.LabelPrinterDesktop.Core.Update;

public class ApplicationVersionClient : IApplicationVersionClient
{
    private readonly ServerEndpointsManager _serverEndpoints;
    private readonly HttpClient _httpClient;

    public ApplicationVersionClient(
        ServerEndpointsManager serverEndpoints,
        HttpClient httpClient)
    {
        _serverEndpoints = serverEndpoints;
        _httpClient = httpClient;
    }

    /// <summary>
    /// The caller owns the returned stream and must dispose it.
    /// </summary>
    private async Task<Stream> DownloadVersion(string url, CancellationToken ct)
    {
        return await _httpClient.GetStreamAsync(url, ct);
    }

    public async Task<DownloadableAppVersion> GetLatestVersion(CancellationToken ct)
    {
        using var response = await _httpClient.GetAsync(_serverEndpoints.VersionInfoUri, ct);
        // A non-success status throws HttpRequestException here, before any parsing.
        response.EnsureSuccessStatusCode();

        var xmlSerializer = new XmlSerializer(typeof(GetDesktopClientVersionResponse));
        using var stringReader = new StringReader(await response.Content.ReadAsStringAsync(ct));
        var result = (GetDesktopClientVersionResponse?)xmlSerializer.Deserialize(stringReader);
        if (result == null)
        {
            throw new NullReferenceException($"{nameof(GetDesktopClientVersionResponse)} is null");
        }

        // The lambda captures result.Url, so no request for the archive is made until Download is
        // called. A missing url element leaves it as an empty string.
        return new DownloadableAppVersion(result.Version, token => DownloadVersion(result.Url, token));
    }
}
