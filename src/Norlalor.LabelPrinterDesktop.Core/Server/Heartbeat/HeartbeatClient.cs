/*
 * Sends one authenticated POST with no body to the selected server's heartbeat endpoint, using the
 * named HTTP client and logging under a scope that carries the target URI. Without a stored auth
 * token it logs a warning and sends nothing. A non-success status is only logged, so the caller
 * still sees success, while exceptions from the request or from cancellation reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Norlalor.LabelPrinterDesktop.Core.Server.Auth;
using Microsoft.Extensions.Logging;

namespace Norlalor.LabelPrinterDesktop.Core.Server.Heartbeat;

internal class HeartbeatClient : IHeartbeatClient
{
    private IHttpClientFactory _httpClientFactory;
    private ServerEndpointsManager _serverEndpoints;
    private IAuthTokenStore _authTokenStore;
    private ILogger<HeartbeatClient> _logger;
    
    public HeartbeatClient(IHttpClientFactory httpClientFactory, ServerEndpointsManager serverEndpoints, IAuthTokenStore authTokenStore, ILogger<HeartbeatClient> logger)
    {
        _httpClientFactory = httpClientFactory;
        _serverEndpoints = serverEndpoints;
        _authTokenStore = authTokenStore;
        _logger = logger;
    }

    public async Task SendHeartbeat(CancellationToken ct)
    {
        var client = _httpClientFactory.CreateClient(HeartbeatServiceCollectionExtensions.ClientName);

        // HeartbeatUri throws InvalidOperationException when no server is selected, so that case
        // fails before any token lookup or request.
        var uri = _serverEndpoints.HeartbeatUri;
        using var loggerScope = _logger.BeginScope(new Dictionary<string, object> { ["Uri"] = uri });

        var authToken = _authTokenStore.GetAuthToken();
        if (!String.IsNullOrEmpty(authToken))
        {
            client.DefaultRequestHeaders.TryAddWithoutValidation(Constants.HeaderNames.AuthToken, authToken);
        }
        else
        {
            _logger.LogWarning("Skipping heartbeat, auth token not found");
            return;
        }
        
        var response = await client.PostAsync(uri, null, ct);
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning("Heartbeat failed");
        }
    }
}
