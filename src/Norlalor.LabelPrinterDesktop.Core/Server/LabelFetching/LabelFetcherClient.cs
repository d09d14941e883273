/*
 * Wraps a SignalR hub connection that delivers print labels and reports how each connection ends.
 * Start replaces any previous connection, attaches the print and close handlers, and turns a
 * failed connect into a Stopped event instead of an exception. The close path disposes the
 * connection and classifies the end as graceful, auth token rejected or unhandled. Incoming labels
 * are paired with the printer configured for their type and raised through LabelReceived, and
 * confirmations go back over the current connection.
 */
#pragma warning disable CS8618

using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Norlalor.LabelPrinter.Contracts.Clients;
using Norlalor.LabelPrinterDesktop.Core.Auth;
using Norlalor.LabelPrinterDesktop.Core.Labels;
using Norlalor.LabelPrinterDesktop.Core.Logging;
using Norlalor.LabelPrinterDesktop.Core.Settings;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;

namespace Norlalor.LabelPrinterDesktop.Core.Server.LabelFetching;

public class LabelFetcherClient : ILabelFetcherClient, IDisposable
{
    public event EventHandler<LabelReceivingStoppedEventArgs> Stopped;
    public event EventHandler<LabelReceivedEventArgs> LabelReceived;
    
    private ILoggerProvider _loggerProvider;
    private ILogger<LabelFetcherClient> _logger;
    private ServerEndpointsManager _serverEndpoints;
    private HeadersManager _headersManager;
    private ISettingsStore _settingsStore;

    public LabelFetcherClient(
        ILoggerProvider loggerProvider,
        ILogger<LabelFetcherClient> logger,
        ServerEndpointsManager serverEndpoints,
        HeadersManager headersManager,
        ISettingsStore settingsStore)
    {
        _loggerProvider = loggerProvider;
        _logger = logger;
        _serverEndpoints = serverEndpoints;
        _headersManager = headersManager;
        _settingsStore = settingsStore;

        // Guards only DisposeConnection.
        _lockedObject = new object();
        
        // No-op handlers let both events be raised without null checks, even with no subscriber.
        Stopped = (_, _) => {};
        LabelReceived = (_, _) => {};
    }
    
    #region Life cycle management

    private readonly object _lockedObject;
    private HubConnection _hubConnection;

    public virtual void Dispose()
    {
        DisposeConnection();
    }

    #endregion

    public async Task Start(string authToken, CancellationToken ct)
    {
        // Disposing first also unsubscribes the old connection's Closed handler, so replacing it
        // raises no Stopped event for the old one.
        DisposeConnection();
        
        _hubConnection = CreateHubConnection(authToken, _serverEndpoints.PrintHubUri);
        _hubConnection.Closed += HandleHubConnectionClosed;
        // Registered before StartAsync, so the handler is in place as soon as messages can arrive.
        _hubConnection.On<LabelDtoV2>("PrintV2", dto =>
        {
            var label = LabelFactory.CreateLabelFrom(dto);
            ReceiveLabel(label, "PrintV2", dto.Type);
        });

        try
        {
            _logger.HubConnectionStarting();
            await _hubConnection.StartAsync(ct);
            _logger.HubConnectionStarted();
        }
        catch (Exception innerException)
        {
            // Start therefore never throws on a failed connect, even on cancellation through ct;
            // true lets a 401 here become AuthTokenRejected, and LabelFetcher finds its state
            // already Stopped when Start returns.
            await OnHubConnectionClosed(innerException, true);
        }
    }

    private void ReceiveLabel(Label label, string methodName, int labelType)
    {
        using var scope = _logger.CreateScope(label, methodName);
        
        _logger.HubLabelReceived();
        
        // Printer settings are looked up by the label's type; missing settings and an empty
        // printer name both discard the label.
        var printerSettings = _settingsStore.PrintSettings.Get().GetPrinter(labelType);
        if (string.IsNullOrEmpty(printerSettings?.PrinterName))
        {
            _logger.HubLabelDiscardedPrinterNotConfigured();
            return;
        }

        LabelReceived(this, new LabelReceivedEventArgs(label, printerSettings));
    }

    protected virtual HubConnection CreateHubConnection(string authToken, Uri printHubUri)
    {
        var builder = new HubConnectionBuilder();

        // use our own logger to log Hub connection errors
        builder.ConfigureLogging(logging =>
        {
            logging.AddProvider(_loggerProvider);
        });

        // Decided once per connection, from the token before the options callback runs.
        var skipNegotiation = GetSkipNegotiation(authToken);
        
        builder.WithUrl(printHubUri, options =>
        {
            options.Headers.Add(Constants.HeaderNames.AuthToken, authToken);
            _headersManager.AddDefaultHeaders(options.Headers);
            options.Headers.Add(Constants.HeaderNames.AppInstanceId, GetAppInstanceId());
            
            // we configure SignalR to be faster to convert to web sockets
            if (skipNegotiation)
            {
                // Connects over WebSockets directly, without the negotiate HTTP request.
                options.Transports = HttpTransportType.WebSockets;
                options.SkipNegotiation = true;
            }
        });
        
        return builder.Build();
    }
    
    protected async Task HandleHubConnectionClosed(Exception? exception)
    {
        await OnHubConnectionClosed(exception, false);
    }

    private async Task OnHubConnectionClosed(Exception? exception, bool needToRejectAuthTokenOnAuthorizationFailed)
    {
        // The connection is disposed and cleared before Stopped is raised, so a handler that calls
        // Stop finds none and returns at once.
        await _hubConnection.DisposeAsync();
        _hubConnection = null;

        // connection closed gracefully
        if (exception is null)
        {
            _logger.HubConnectionClosedGracefully();
            Stopped(this, LabelReceivingStoppedEventArgs.Gracefully);
            return;
        }
        
        // auth token expired or was incorrect
        // we need to reject auth token only in HubConnection.StartAsync method because here we warn user about incorrect auth token
        // but we can skip this explicit reject here and lets reject auth token on auth token store refresh token fail 
        if (AuthorizationFailed(exception) && needToRejectAuthTokenOnAuthorizationFailed)
        {
            _logger.HubConnectionClosedAuthorizationFailed(exception);
            Stopped(this, LabelReceivingStoppedEventArgs.AuthTokenRejected);
            return;
        }
        
        // unhandled exception occured
        _logger.HubConnectionClosedWithException(exception);
        Stopped(this, LabelReceivingStoppedEventArgs.UnhandledException);
    }

    public async Task Stop(CancellationToken ct)
    {
        // With no connection this returns without raising Stopped.
        if (_hubConnection == null)
        {
            return;
        }
        
        _logger.HubConnectionStopping();
        // StopAsync closes the connection, which raises Closed with a null exception, so
        // HandleHubConnectionClosed reports Gracefully.
        await _hubConnection.StopAsync(ct);
        _logger.HubConnectionStopped();
    }

    public async Task ConfirmLabelPrinting(string labelId, int labelType, CancellationToken ct)
    {
        if (_hubConnection == null)
        {
            throw new InvalidOperationException("HubConnection is stopped");
        }
        
        _logger.HubConfirmSending();
        // Sends only the label id under the hub method name "Confirm".
        await _hubConnection.SendAsync("Confirm", labelId, ct);
        _logger.HubConfirmSent();
    }

    protected virtual bool DisposeConnection()
    {
        lock (_lockedObject)
        {
            if (_hubConnection == null)
            {
                return false;
            }

            _hubConnection.Closed -= HandleHubConnectionClosed;
            // Waits synchronously for the async dispose while holding the lock.
            _hubConnection.DisposeAsync().AsTask().GetAwaiter().GetResult();
            _hubConnection = null;

            _logger.HubConnectionDisposed();

            return true;
        }
    }

    private static bool AuthorizationFailed(Exception exception)
    {
        // Covers 401 from the HTTP negotiate step and from the WebSocket handshake, both recognised
        // by their message text: net48's HttpRequestException has no StatusCode.
        return exception is HttpRequestException && exception.Message.Contains("401 (Unauthorized)") ||
               exception is System.Net.WebSockets.WebSocketException && exception.Message.StartsWith("The server returned status code '401'");
    }

    private bool GetSkipNegotiation(string authToken)
    {
        // A value derived from the token overrides the default; when it yields null, negotiation
        // is skipped.
        var skipNegotiationFromAuthToken = authToken.GetSkipNegotiationFromAuthToken();
        return skipNegotiationFromAuthToken ?? GetDefaultSkipNegotiationForServerOnRedis();
    }

    private bool GetDefaultSkipNegotiationForServerOnRedis()
    {
        return true;
    }

    private string GetAppInstanceId()
    {
        // Sends an empty string while no app instance id is stored.
        return _settingsStore.AppInstanceId.Get().HasValue ? _settingsStore.AppInstanceId.Get().ToString()! : string.Empty;
    }
}
