/*
 * Talks to the server's device-registration endpoints to request a pending registration, check
 * whether it was confirmed, and exchange an auth token for a new one. Each call posts to a URI
 * taken from ServerEndpointsManager and reads the reply as JSON with the HttpClient serializer
 * options. Each call throws when that reply yields null.
 */
using Norlalor.LabelPrinter.Contracts.Authentication;
using Norlalor.LabelPrinterDesktop.Core.Common;
using Norlalor.Primitives;
using System.Net.Http.Json;
using System.Text.Json;

namespace Norlalor.LabelPrinterDesktop.Core.Server.Auth;

internal class AuthClient : IAuthClient
{
    private readonly HttpClient _httpClient;
    private readonly ServerEndpointsManager _serverEndpoints;
    private readonly JsonSerializerOptions _jsonSerializerOptions;
    public AuthClient(HttpClient httpClient, ServerEndpointsManager serverEndpoints, JsonSerializerOptionsProvider jsonSerializerOptionsProvider)
    {
        _httpClient = httpClient;
        _serverEndpoints = serverEndpoints;
        // The options are fetched once here and reused for every request and reply.
        _jsonSerializerOptions = jsonSerializerOptionsProvider.ForHttpClient();
    }

    public async Task<RegisterDeviceResponse> GetPendingRegistration(CancellationToken ct)
    {
        // The POST carries no content.
        var result = await _httpClient.PostAsync(_serverEndpoints.AuthDevicesRegisterUri, null, ct)
            .ReadResponseAsJson<RegisterDeviceResponse>(_jsonSerializerOptions, ct);
        if (result is null)
        {
            throw new EmptyHttpResponseException("/auth/devices/register"); 
        }

        // A new record is built from the three fields that were read, rather than returning the
        // parsed object.
        return new RegisterDeviceResponse(
            PendingRegistrationId: result.PendingRegistrationId,
            ConfirmationCode: result.ConfirmationCode,
            ExpiresUtc: result.ExpiresUtc
        );
    }

    public async Task<CheckRegistrationResponse> CheckRegistration(
        Uuid registrationId,
        DateTimeOffset expiresAtUtc,
        CancellationToken ct
    )
    {
        var request = new CheckRegistrationRequest(registrationId, expiresAtUtc);
        // The registration id and its expiry go in the JSON body and are serialized with the same
        // options used to read the reply.
        var registrationResult = await _httpClient.PostAsJsonAsync(_serverEndpoints.AuthDevicesCheckRegistrationUri, request, _jsonSerializerOptions, ct)
            .ReadResponseAsJson<CheckRegistrationResponse>(_jsonSerializerOptions, ct);
        if (registrationResult is null)
        {
            throw new EmptyHttpResponseException("/auth/devices/check-registration");
        }
        return registrationResult;
    }

    public async Task<string> RefreshToken(string authToken, CancellationToken ct)
    {
        var request = new HttpRequestMessage();
        request.Method = HttpMethod.Post;
        request.RequestUri = _serverEndpoints.AuthDevicesRefreshTokenUri;
        // The token is sent in a header whose name comes from Constants, and the request has no
        // body.
        request.Headers.Add(Constants.HeaderNames.AuthToken, authToken);
        var result = await _httpClient.SendAsync(request, ct)
            .ReadResponseAsJson<RefreshTokenResponse>(_jsonSerializerOptions, ct);

        if (result is null)
        {
            throw new EmptyHttpResponseException("/auth/devices/refresh-token");
        }

        // Only the Token property of the reply is returned.
        return result.Token;
    }


    /// <summary>
    /// Because this type is private, code outside AuthClient can catch it only as a plain
    /// Exception. Uri holds the endpoint path passed in by the throwing method.
    /// </summary>
    private class EmptyHttpResponseException : Exception
    {
        public string? Uri { get; private set; }
        public EmptyHttpResponseException(string uri)
            : base($"Http response from {uri} is empty")
        {
            Uri = uri;
        }
    }
}
