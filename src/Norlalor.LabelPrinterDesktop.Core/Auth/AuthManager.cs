/*
 * Wraps the auth client and token store for device registration and token upkeep. GetCode fetches
 * a pending registration and keeps it in a field; CheckRegistration then polls that registration
 * every two seconds until the server completes it, storing the token on success. RefreshToken
 * stores a new token when the server returns one. A token-store change that leaves no token raises
 * AuthTokenRemoved.
 */
using Norlalor.LabelPrinter.Contracts.Authentication;
using Norlalor.LabelPrinterDesktop.Core.Common;
using Norlalor.LabelPrinterDesktop.Core.Server.Auth;
using Microsoft.Extensions.Logging;

namespace Norlalor.LabelPrinterDesktop.Core.Auth;

public class AuthManager : IAuthManager, IDisposable
{
    /// <summary>
    /// Exceptions tolerated in CheckRegistration before the last is rethrown; the count persists
    /// across calls and resets on any completed result or on the rethrow.
    /// </summary>
    public const int RetryLimit = 5;

    private static readonly TimeSpan DelayInterval = TimeSpan.FromSeconds(2);

    private readonly IAuthClient _authClient;
    private readonly IAuthTokenStore _authTokenStore;
    private readonly IClock _clock;
    private readonly ILogger<AuthManager> _logger;
    private RegisterDeviceResponse? _pendingRegistration;
    private int _currentRetryCount;

    /// <summary>
    /// Starts with an empty handler so it can be raised without checking for subscribers.
    /// </summary>
    public event EventHandler AuthTokenRemoved = delegate { };

    public AuthManager(
        IAuthClient authClient,
        IAuthTokenStore authTokenStore,
        IClock clock,
        ILogger<AuthManager> logger)
    {
        _authClient = authClient;
        _authTokenStore = authTokenStore;
        _clock = clock;
        _logger = logger;

        _authTokenStore.AuthTokenChanged += HandleAuthTokenChanged;
    }

    public void Dispose() => _authTokenStore.AuthTokenChanged -= HandleAuthTokenChanged;

    public bool IsAuthorized() => _authTokenStore.GetAuthToken() is not null;

    /// <summary>
    /// Retries every two seconds until the call succeeds, logging each failure; only cancellation,
    /// checked before each attempt, ends it without a code.
    /// </summary>
    public async Task<int> GetCode(CancellationToken ct)
    {
        while (true)
        {
            ct.ThrowIfCancellationRequested();

            try
            {
                _pendingRegistration = await _authClient.GetPendingRegistration(ct);
                return _pendingRegistration.ConfirmationCode;
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Error registering device");
            }

            await _clock.Delay(DelayInterval);
        }
    }

    public async Task<bool> CheckRegistration(CancellationToken ct)
    {
        // GetCode must have succeeded first; without a pending registration this throws before any
        // request.
        _ = _pendingRegistration?.PendingRegistrationId ?? throw new InvalidOperationException("PendingRegistrationId is empty");
        while (true)
        {
            ct.ThrowIfCancellationRequested();

            try
            {
                var res = await _authClient.CheckRegistration(_pendingRegistration.PendingRegistrationId, _pendingRegistration.ExpiresUtc, ct);
                // A null or not-yet-completed response, or a Success without a token, falls
                // through to the delay and polls again.
                if (res is not null && res.Status == RegistrationStatus.Completed)
                {
                    switch (res.Result)
                    {
                        case RegistrationResult.Success when res.Token is not null:
                            _authTokenStore.SetAuthToken(res.Token);
                            _currentRetryCount = 0;
                            return true;

                        case RegistrationResult.Error:
                            _logger.LogWarning("Error while registering device. Code: '{ErrorCode}'", res.ErrorCode);
                            _currentRetryCount = 0;
                            return false;
                    }
                }
            }
            catch (Exception e)
            {
                // Every exception counts, including a cancellation raised inside the client call;
                // the fifth without a completed result in between is rethrown.
                _currentRetryCount = _currentRetryCount + 1;
                if (_currentRetryCount >= RetryLimit)
                {
                    _logger.LogError(e, "Unexpected error while registering device was thrown many times");
                    _currentRetryCount = 0;
                    throw;
                }

                _logger.LogWarning(e, "Unexpected error while registering device");
            }

            await _clock.Delay(DelayInterval);
        }
    }

    public async Task RefreshToken(CancellationToken ct)
    {
        var currentToken = _authTokenStore.GetAuthToken();
        if (currentToken is null)
        {
            return;
        }

        var refreshedToken = string.Empty;
        try
        {
            refreshedToken = await _authClient.RefreshToken(currentToken, ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error on RefreshToken");
        }

        // A failed or empty refresh keeps the current token, and an identical token is not written
        // back.
        if (!string.IsNullOrEmpty(refreshedToken) && !refreshedToken.Equals(currentToken))
        {
            _authTokenStore.SetAuthToken(refreshedToken);
        }
    }

    public void Logout()
    {
        if (_authTokenStore.GetAuthToken() is not null)
        {
            _authTokenStore.ResetAuthToken();
        }
    }

    private void HandleAuthTokenChanged(object? _, EventArgs __)
    {
        // Raised only when the store now holds no token; setting a new token does not raise it.
        if (!IsAuthorized())
        {
            AuthTokenRemoved(this, EventArgs.Empty);
        }
    }
}
