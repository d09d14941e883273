/*
 * Keeps a push connection for incoming print labels running while fetching is wanted, and drives
 * printing of what arrives. Start and Stop set the wanted flag and move a four-state machine under
 * a one-slot semaphore. The client's Stopped event completes each stop, resets a rejected token
 * and schedules restarts delayed by the restart policy. A changed auth token stops a running
 * client, and its graceful stop then restarts it with a refreshed token; an idle client is started
 * directly. Each received label is processed synchronously and confirmed back over the same
 * connection once printed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Norlalor.LabelPrinterDesktop.Core.Auth;
using Norlalor.LabelPrinterDesktop.Core.Common;
using Norlalor.LabelPrinterDesktop.Core.Labels;
using Norlalor.LabelPrinterDesktop.Core.Logging;
using Norlalor.LabelPrinterDesktop.Core.Server.Auth;
using Microsoft.Extensions.Logging;

namespace Norlalor.LabelPrinterDesktop.Core.Server.LabelFetching;

public sealed class LabelFetcher : IDisposable
{
    /// <summary>
    /// StopClient acquires this lock and releases it only when the client's Stop throws;
    /// otherwise HandleLabelReceivingStopped releases it on seeing Stopping, so a start waits until
    /// the client has reported its stop.
    /// </summary>
    private readonly SemaphoreSlim _startStopSemaphore = new(1, 1);
    /// <summary>
    /// One policy instance per fetcher, so restarts that follow each other within a minute get
    /// growing delays.
    /// </summary>
    private readonly LabelFetcherRestartPolicy _restartPolicy = new();
    private readonly IAuthTokenStore _authTokenStore;
    private readonly IAuthManager _authManager;
    private readonly ILabelFetcherClient _labelFetcherClient;
    private readonly ILabelProcessor _labelProcessor;
    private readonly IAsyncHelper _asyncHelper;
    private readonly IClock _clock;
    private readonly ILogger<LabelFetcher> _logger;
    /// <summary>
    /// Written only by Start and Stop; decides whether a graceful stop or a token change leads to
    /// running again.
    /// </summary>
    private bool _shouldFetchLabels;
    /// <summary>
    /// Read outside the lock for fast exits, and written both under the lock and from the Stopped
    /// handler.
    /// </summary>
    private ClientState _clientState;

    public LabelFetcher(IAuthTokenStore authTokenStore,
        IAuthManager authManager,
        ILabelFetcherClient labelFetcherClient,
        ILabelProcessor labelProcessor,
        IAsyncHelper asyncHelper,
        IClock clock,
        ILogger<LabelFetcher> logger)
    {
        _authTokenStore = authTokenStore;
        _authManager = authManager;
        _labelFetcherClient = labelFetcherClient;
        _labelProcessor = labelProcessor;
        _asyncHelper = asyncHelper;
        _clock = clock;
        _logger = logger;
        
        _authTokenStore.AuthTokenChanged += HandleAuthTokenChanged;
        
        _labelFetcherClient.Stopped += HandleLabelReceivingStopped;
        _labelFetcherClient.LabelReceived += HandleLabelReceived;
    }
    
    public void Dispose()
    {
        _authTokenStore.AuthTokenChanged -= HandleAuthTokenChanged;
        
        _labelFetcherClient.Stopped -= HandleLabelReceivingStopped;
        _labelFetcherClient.LabelReceived -= HandleLabelReceived;
        
        _startStopSemaphore.Dispose();
    }

    public Task Start(CancellationToken ct)
    {
        _shouldFetchLabels = true;
        return StartClient(ct);
    }

    private async Task StartClient(CancellationToken ct)
    {
        // RestartClient also comes through here, so every restart refreshes the token first; a
        // null token after the refresh leaves the client stopped without an error.
        await _authManager.RefreshToken(ct);
        
        var authToken = _authTokenStore.GetAuthToken();
        if (authToken is not null)
        {
            await StartClient(authToken, ct);
        }
    }

    private async Task StartClient(string authToken, CancellationToken ct)
    {
        // Fast exit without the lock; the check is repeated after acquiring it because another
        // start may have finished while this one waited.
        if (_clientState is ClientState.Starting or ClientState.Started)
        {
            return;
        }

        await AcquireStartStopLock();
        try
        {
            if (_clientState is ClientState.Starting or ClientState.Started)
            {
                return;
            }
            
            _clientState = ClientState.Starting;

            // The client reports a failed connect by raising Stopped rather than throwing, so the
            // handler may already have set Stopped here, which is accepted as is. Because the
            // state was Starting, the handler does not release the lock; the finally block does.
            await _labelFetcherClient.Start(authToken, ct);
            
            if (_clientState == ClientState.Starting)
            {
                _clientState = ClientState.Started;
            }
            else if (_clientState != ClientState.Stopped)
            {
                _logger.LogError("Invalid label fetcher client state {State}", _clientState);
                throw new InvalidOperationException();
            }
        }
        finally
        {
            ReleaseStartStopLock();
        }
    }

    public async Task Stop(CancellationToken ct)
    {
        _shouldFetchLabels = false;
        
        await StopClient(ct);
    }

    private async Task StopClient(CancellationToken ct)
    {
        // A stop requested while Starting goes on and waits on the lock held by that start.
        if (_clientState is ClientState.Stopped or ClientState.Stopping)
        {
            return;
        }

        await AcquireStartStopLock();

        _clientState = ClientState.Stopping;
        try
        {
            // On success the lock stays held: closing the connection raises Stopped, and
            // HandleLabelReceivingStopped releases it.
            await _labelFetcherClient.Stop(ct);
        }
        catch when (_clientState == ClientState.Stopping)
        {
            // The client reported no stop, so it still counts as started and the lock is released
            // here.
            _clientState = ClientState.Started;
            ReleaseStartStopLock();
            throw;
        }
        
        // in case label receiving is stopped, HandleLabelReceivingStopped method will change state
    }

    private void HandleLabelReceivingStopped(object? sender, LabelReceivingStoppedEventArgs e)
    {
        if (_clientState == ClientState.Stopped)
        {
            _logger.LogError("Invalid label fetcher client state {State}", _clientState);
            return;
        }
        
        // Only a stop begun by StopClient holds the lock for this handler. A stop raised during
        // Starting leaves the release to StartClient's finally, and an unexpected drop from
        // Started holds no lock.
        var prevClientState = _clientState;
        _clientState = ClientState.Stopped;

        if (prevClientState == ClientState.Stopping)
        {
            ReleaseStartStopLock();
        }
        
        if (e == LabelReceivingStoppedEventArgs.AuthTokenRejected)
        {
            _authTokenStore.ResetAuthToken();
        }
        
        if (ShouldRestart(e))
        {
            // The restart is not awaited, so this handler returns at once; a failed restart goes
            // to LogAndRestartOnFail.
            RestartClient().ContinueWith(_asyncHelper.LogAndRestartOnFail);
        }
    }

    /// <summary>
    /// A rejected token never restarts. A graceful close restarts only while fetching is still
    /// wanted, as after a token change. Any other cause always restarts.
    /// </summary>
    private bool ShouldRestart(LabelReceivingStoppedEventArgs e)
    {
        if (e == LabelReceivingStoppedEventArgs.AuthTokenRejected)
        {
            return false;
        }
        
        if (e == LabelReceivingStoppedEventArgs.Gracefully)
        {
            return _shouldFetchLabels;
        }

        return true;
    }

    private async Task RestartClient()
    {
        var delayDuration = _restartPolicy.GetDelayDuration(_clock.UtcNow);
        if (delayDuration is null)
        {
            _logger.LogInformation("Restarting label fetching without waiting");
        }
        else
        {
            _logger.LogInformation("Waiting for {Duration} before restarting label fetching", delayDuration);
            await _clock.Delay(delayDuration.Value);
        }

        // CancellationToken.None keeps a scheduled restart from being cancelled by the caller of
        // the original Start or Stop.
        await StartClient(CancellationToken.None);
    }

    private void HandleAuthTokenChanged(object? sender, EventArgs e)
    {
        if (!_shouldFetchLabels)
        {
            return;
        }
        
        var authToken = _authTokenStore.GetAuthToken();
        if (authToken is not null)
        {
            // A running client is only stopped here: its graceful Stopped event restarts it
            // through RestartClient, because _shouldFetchLabels is still true.
            _asyncHelper.RunOrRestartApp(async () =>
            {
                if (_clientState is ClientState.Starting or ClientState.Started)
                {
                    await StopClient(CancellationToken.None);
                }
                else
                {
                    await StartClient(authToken, CancellationToken.None);
                }
            });
        }
        else
        {
            // The graceful stop still schedules a restart, which refreshes the token and stays
            // stopped if none comes back.
            _asyncHelper.RunOrRestartApp(() => StopClient(CancellationToken.None));
        }
    }
    
    private void HandleLabelReceived(object? sender, LabelReceivedEventArgs e)
    {
        using var scope = _logger.CreateScope(e.Label, e.PrinterSettings);

        // Blocks the client's event callback until processing ends; HandleLabelPrinted is passed
        // in so a printed label gets confirmed.
        _labelProcessor.HandleLabel(e.Label, e.PrinterSettings, HandleLabelPrinted, CancellationToken.None).GetAwaiter().GetResult();
    }

    private async Task HandleLabelPrinted(Label label)
    {
        using var scope = _logger.CreateScope(label, "Confirm");

        // Throws InvalidOperationException if the connection has closed by the time the label is
        // printed.
        await _labelFetcherClient.ConfirmLabelPrinting(label.LabelId, label.Type, CancellationToken.None);
    }

    private Task AcquireStartStopLock()
    {
        return _startStopSemaphore.WaitAsync();
    }

    private void ReleaseStartStopLock()
    {
        _startStopSemaphore.Release();
    }

    /// <summary>
    /// Starting and Stopping mark a start or stop in progress while the semaphore is held.
    /// </summary>
    enum ClientState
    {
        Stopped = 0,
        Starting = 1,
        Started = 2,
        Stopping = 3
    }
}
