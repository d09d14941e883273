/*
 * Waits until both a selected server and an auth token are available, then fetches the printer
 * types from that server. The current server and token are published through a
 * TaskCompletionSource. Whenever the token-changed event fires, the parameters are reloaded into
 * it. When the server rejects the token, the fetcher swaps in a new, unfinished source and resets
 * the token, so the fetch blocks until valid parameters arrive. Other failures are logged and
 * retried every two seconds with the same parameters.
 */
using Norlalor.LabelPrinterDesktop.Core.Common;
using Norlalor.LabelPrinterDesktop.Core.Server.Auth;
using Norlalor.LabelPrinterDesktop.Core.Settings;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Norlalor.LabelPrinterDesktop.Core.Server;

public sealed class PrinterTypesFetcher : IDisposable
{
    private record AuthorizedClientParams(Uri ServerBaseUri, string AuthToken);

    private readonly IPrinterTypesFetcherClient _client;
    private readonly ServerEndpointsManager _serverEndpointsManager;
    private readonly IAuthTokenStore _authTokenStore;
    private readonly IClock _clock;
    private readonly ILogger<PrinterTypesFetcher> _logger;

    /// <summary>
    /// Completed once both the server URI and the token are known. It is replaced with a new,
    /// unfinished instance whenever the parameters must be reloaded.
    /// </summary>
    private TaskCompletionSource<AuthorizedClientParams> _clientParamsTcs = new();

    public PrinterTypesFetcher(IPrinterTypesFetcherClient client, ServerEndpointsManager serverEndpointsManager, IAuthTokenStore authTokenStore, IClock clock, ILogger<PrinterTypesFetcher> logger)
    {
        _client = client;
        _serverEndpointsManager = serverEndpointsManager;
        _authTokenStore = authTokenStore;
        _clock = clock;
        _logger = logger;
        _authTokenStore.AuthTokenChanged += HandleAuthTokenChanged;
    }

    public void Dispose()
    {
        _authTokenStore.AuthTokenChanged -= HandleAuthTokenChanged;
    }

    public async Task<PrinterType[]> WaitForPrinterTypes(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        ReloadClientParams();

        while (!ct.IsCancellationRequested)
        {
            // Captured before the await, so that a rejection later swaps out only the source whose
            // parameters were actually used.
            var currentClientParamsTcs = _clientParamsTcs;
            var (serverBaseUri, authToken) = await currentClientParamsTcs.Task.WaitAsync(ct);
            try
            {
                return (await _client.GetPrinterTypes(serverBaseUri, authToken, ct))
                    .Select(x => new PrinterType(x.LabelType, x.DisplayName, x.LabelWidth, x.LabelHeight))
                    .ToArray();
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of the caller's token ends the loop. Other cancellations, such
                // as an HTTP timeout, fall to the generic handler and are retried.
                break;
            }
            catch (AuthTokenRejectedException)
            {
                // Replaces the rejected parameters only if no reload has already installed a new
                // source. The loop then waits on the unfinished source until new parameters are
                // supplied.
                Interlocked.CompareExchange(ref _clientParamsTcs, new(), currentClientParamsTcs);
                _authTokenStore.ResetAuthToken();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error while fetching printer types");
                // The delay is not tied to the token, so a cancellation is seen only after it
                // ends.
                await _clock.Delay(TimeSpan.FromSeconds(2));
            }
        }

        throw new OperationCanceledException(ct);
    }

    private void ReloadClientParams()
    {
        var currentTcs = _clientParamsTcs;

        // A completed source cannot be given new values, so a new one is installed first. The
        // compare-exchange keeps any source that another thread has just installed.
        if (currentTcs.Task.IsCompleted)
        {
            Interlocked.CompareExchange(ref _clientParamsTcs, new(), currentTcs);
        }

        var serverBaseUri = _serverEndpointsManager.GetSelectedServer()?.BaseUri;
        var authToken = _authTokenStore.GetAuthToken();

        // If either value is missing, the source stays unfinished and waiters keep blocking until
        // a later reload supplies both.
        if (serverBaseUri is not null && authToken is not null)
        {
            _clientParamsTcs.TrySetResult(new AuthorizedClientParams(serverBaseUri, authToken));
        }
    }

    private void HandleAuthTokenChanged(object? _, EventArgs e)
    {
        ReloadClientParams();
    }
}
