/*
 * Runs the device-registration screen: it fills the server list, then polls in the background for
 * a confirmation code, shows it and waits for the server to confirm the device. Choosing a
 * different server selects it, logs out, reinitializes logging, resets the code and restarts
 * polling. Each restart cancels the previous loop's token. The retry count is one field shared by
 * every loop and is reset only by a successful registration.
 */
using Norlalor.LabelPrinterDesktop.Core.Common;
using Norlalor.LabelPrinterDesktop.Core.Logging;
using Norlalor.LabelPrinterDesktop.Core.Server;
using Microsoft.Extensions.Logging;

namespace Norlalor.LabelPrinterDesktop.Core.Auth;

public class AuthInteractor : IDisposable
{
    /// <summary>
    /// Rounds of code-and-check allowed before the limit error; three failed checks take the count
    /// 0, 1, 2, 3 and end polling.
    /// </summary>
    public const int RetryLimit = 3;

    private static readonly TimeSpan RegistrationAttemptsDelayInterval = TimeSpan.FromSeconds(2);

    private readonly AuthPresenter _presenter;
    private readonly IAuthManager _authManager;
    private readonly ServerEndpointsManager _serverEndpoints;
    private CancellationTokenSource? _pollingCts;

    private readonly IAsyncHelper _asyncHelper;
    private readonly IClock _clock;
    private readonly ILogger<AuthInteractor> _logger;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Completed polling rounds, carried across restarts and set back to zero only after a
    /// successful registration.
    /// </summary>
    private int _currentRetryCount;

    public AuthInteractor(
        AuthPresenter presenter,
        IAuthManager authManager,
        ServerEndpointsManager serverEndpoints,
        IAsyncHelper asyncHelper,
        IClock clock,
        ILogger<AuthInteractor> logger,
        IServiceProvider serviceProvider)
    {
        _presenter = presenter;
        _clock = clock;
        _logger = logger;
        _authManager = authManager;
        _serverEndpoints = serverEndpoints;
        _asyncHelper = asyncHelper;
        _serviceProvider = serviceProvider;

        _presenter.ServerSelected += HandleServerSelected;
    }

    public void Activate()
    {
        _presenter.SetAvailableServers(_serverEndpoints.GetServers(), _serverEndpoints.GetSelectedServer()?.BaseUri);
        StartAuthPolling();
    }

    private void HandleServerSelected(object? sender, ServerSelectedEventArgs e)
    {
        var selectedServer = _serverEndpoints.GetSelectedServer()?.BaseUri;
        // Reselecting the current server does nothing; only a real change logs out and restarts
        // registration against the new server.
        if (selectedServer != e.SelectedServerBaseUri)
        {
            _serverEndpoints.SelectServer(e.SelectedServerBaseUri);
            _authManager.Logout();
            LoggerConfiguration.Initialize(_serviceProvider);
            _presenter.ResetCode();
            StartAuthPolling();
        }
    }

    private void StartAuthPolling()
    {
        _pollingCts?.Cancel();
        _pollingCts = new CancellationTokenSource();
        _presenter.ClearError();
        if (_serverEndpoints.GetSelectedServer() != null)
        {
            // The task is discarded and failures are left to RunOrRestartApp; with no server
            // selected the error is cleared but nothing polls.
            _ = _asyncHelper.RunOrRestartApp(async () => await StartPolling(_pollingCts.Token));
        }
    }

    private async Task StartPolling(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _currentRetryCount < RetryLimit)
        {
            try
            {
                // GetCode retries until it succeeds or is cancelled and stores the pending
                // registration that CheckRegistration needs, so this order is required.
                var code = await _authManager.GetCode(ct);
                _presenter.ShowCode(code);

                if (await _authManager.CheckRegistration(ct))
                {
                    _presenter.Complete();
                    _currentRetryCount = 0;
                    break;
                }

                // False means the server reported a registration error; like any other failure,
                // this round counts toward RetryLimit.
                _presenter.ShowError(ErrorCode.DeviceRegistrationFailed);
            }
            catch (OperationCanceledException e) when (e.CancellationToken.IsCancellationRequested)
            {
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Exception while polling auth registration");
                _presenter.ShowError(ErrorCode.DeviceRegistrationFailed);
            }

            // Cancellation falls through to here too, so a cancelled loop still waits once, but
            // it consumes no round of the loop that replaced it.
            await _clock.Delay(RegistrationAttemptsDelayInterval);
            if (!ct.IsCancellationRequested)
            {
                _currentRetryCount++;
            }
        }

        // Reached after success, cancellation or the limit; only the limit, on an uncancelled
        // token, clears the code and shows the limit error.
        if (!ct.IsCancellationRequested && _currentRetryCount >= RetryLimit)
        {
            _presenter.ResetCode();
            _presenter.ShowError(ErrorCode.RegistrationAttemptsLimitExceeded);
        }
    }

    public void Dispose()
    {
        _pollingCts?.Cancel();

        _presenter.ServerSelected -= HandleServerSelected;
        _presenter.Complete();
    }
}
