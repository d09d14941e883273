/*
 * Sends a heartbeat to the server at a fixed interval on a background task until it is disposed.
 * Start launches the loop once. The loop waits for the auth token store to be initialized, then
 * repeatedly waits one interval and sends. Dispose cancels the shared token source, waits briefly
 * for the loop to finish, then releases the source.
 */
using Norlalor.LabelPrinterDesktop.Core.Common;
using Norlalor.LabelPrinterDesktop.Core.Server.Auth;
using Norlalor.LabelPrinterDesktop.Infrastructure.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Norlalor.LabelPrinterDesktop.Core.Server.Heartbeat;

public class HeartbeatService : IDisposable
{
    private readonly IHeartbeatClient _heartbeatClient;
    private readonly IAuthTokenStore _authTokenStore;
    private readonly IClock _clock;
    private readonly ILogger<HeartbeatService> _logger;
    private readonly HeartbeatOptions _options;
    private readonly CancellationTokenSource _cts = new();
    private Task? _heartbeatTask;
    private int _disposed = 0;

    public HeartbeatService(
        IHeartbeatClient heartbeatClient,
        IAuthTokenStore authTokenStore,
        IClock clock,
        IOptions<HeartbeatOptions> options,
        ILogger<HeartbeatService> logger
    )
    {
        _heartbeatClient = heartbeatClient;
        _authTokenStore = authTokenStore;
        _clock = clock;
        _logger = logger;
        _options = options.Value;
    }

    public void Start()
    {
        if (_heartbeatTask != null)
        {
            _logger.LogWarning("Heartbeat service already started");
            return;
        }

        _logger.LogInformation("Starting heartbeat service with interval {Interval}", _options.Interval);

        // Task.Run keeps the loop off the caller's thread, so Start returns without waiting for
        // it.
        _heartbeatTask = Task.Run(
            () =>
            {
                return HeartbeatLoop(_cts.Token);
            }
        );
    }

    private async Task HeartbeatLoop(CancellationToken ct)
    {
        // Wait for AuthTokenStore to load token on app startup
        // otherwise some code will call GetAuthToken() before it is loaded
        await _authTokenStore.WaitForInitialization().WaitAsync(ct);

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The delay comes before the send, so the first heartbeat goes out one full
                // interval after initialization rather than at once.
                await _clock.Delay(_options.Interval).WaitAsync(ct);
                if (ct.IsCancellationRequested)
                {
                    break;
                }

                await _heartbeatClient.SendHeartbeat(ct);
            }
            catch (OperationCanceledException)
            {
                // Expected on application shutdown
                break;
            }
            catch (Exception e)
            {
                // Any other error is logged and the loop continues, so the next attempt comes one
                // interval later.
                _logger.LogError(e, "Unexpected error in heartbeat loop");
            }
        }
    }

    public void Dispose()
    {
        // Ensure Dispose helper function is called only once.
        if (Interlocked.Exchange(ref _disposed, value: 1) != 0)
        {
            return;
        }
        try
        {
            _cts.Cancel();
            // The wait is capped at 5 seconds, and if the loop has not ended by then, Dispose goes
            // on and disposes the token source anyway. The initialization await sits outside the
            // loop's try. So if cancellation arrives during that await, the task ends cancelled
            // and Wait throws the AggregateException caught below.
            _heartbeatTask?.Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException ex)
            when (ex.InnerException is
                // Cancellation token throws this exception when task is cancelled
                OperationCanceledException { }
            )
        {
            // ignored
        }
        finally
        {
            _cts.Dispose();
        }
    }
}
