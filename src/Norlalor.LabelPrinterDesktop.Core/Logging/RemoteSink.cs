/*
 * Sends batches of Serilog events to a remote logging endpoint as a JSON array. Serilog's batching
 * calls EmitBatchAsync, which builds a POST request, waits for the auth token store to be ready,
 * reads the country and unit ids from the token, and maps each event with MapToLogEntry. The
 * outcome of a send is reported only through SelfLog. It does not throw on an error status, and
 * empty batches send nothing.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Serilog.Debugging;
using Serilog.Events;
using Serilog.Core;
using Norlalor.LabelPrinterDesktop.Core.Auth;
using Norlalor.LabelPrinterDesktop.Core.Common;
using Norlalor.LabelPrinterDesktop.Core.Server;
using Norlalor.LabelPrinterDesktop.Core.Server.Auth;
using Norlalor.LabelPrinterDesktop.Core.UI;
using Norlalor.Primitives;
using Microsoft.Extensions.Logging;

namespace Norlalor.LabelPrinterDesktop.Core.Logging;

public class RemoteSink : IBatchedLogEventSink, IDisposable
{
    private readonly HttpClient                    _httpClient;
    private readonly IAuthTokenStore               _tokenStore;
    private readonly ServerEndpointsManager        _serverEndpointsManager;
    private readonly IClock                        _clock;
    private readonly IClientInfoProvider           _clientInfoProvider;
    private readonly JsonSerializerOptions         _jsonSerializerOptions;
    private readonly IApplicationManager           _applicationManager;

    public RemoteSink(
        IHttpClientFactory        httpClientFactory,
        IAuthTokenStore           tokenStore,
        ServerEndpointsManager    serverEndpointsManager,
        IClock                    clock,
        IClientInfoProvider       clientInfoProvider,
        JsonSerializerOptionsProvider jsonSerializerOptionsProvider,
        IApplicationManager applicationManager)
    {
        // The client is created once and kept for the sink's lifetime. Dispose releases it.
        _httpClient             = httpClientFactory.CreateClient(Constants.NamedHttpClients.LoggingSink);
        _tokenStore             = tokenStore;
        _serverEndpointsManager = serverEndpointsManager;
        _clock                  = clock;
        _clientInfoProvider     = clientInfoProvider;
        _jsonSerializerOptions  = jsonSerializerOptionsProvider.ForHttpClient();
        _applicationManager     = applicationManager;
    }

    public void Dispose() => _httpClient.Dispose();

    public async Task EmitBatchAsync(IReadOnlyCollection<LogEvent> batch)
    {
        SelfLog.WriteLine("Sending batch");

        var     request                  = new HttpRequestMessage();
        request.Method                   = HttpMethod.Post;
        request.RequestUri               = _serverEndpointsManager.FrontLoggerUri;
        // Stamps when the batch was assembled, in round-trip "O" format with offset. This is
        // separate from each entry's own ClientTimestamp.
        request.Headers.Add("X-Batch-Client-Timestamp", _clock.UtcNow.ToString("O"));
        // The token store must be initialized before a token is read. Because the wait is tied to
        // application stopping, shutdown cancels it with an exception instead of leaving the batch
        // waiting forever.
        await _tokenStore.WaitForInitialization().WaitAsync(_applicationManager.ApplicationStopping);
        var token = _tokenStore.GetAuthToken();
        // With no token, both ids are null, so entries go out without Country or PizzeriaId.
        var countryId = token?.GetCountryIdFromAuthToken();
        var unitId = token?.GetUnitIdFromAuthToken();

        // Select is deferred, so MapToLogEntry runs while the content is serialized for sending.
        request.Content = JsonContent.Create(
            batch.Select(e => MapToLogEntry(e, countryId, unitId)),
            options: _jsonSerializerOptions);

        var response = await _httpClient.SendAsync(request);
        
        // An error status is only reported here. The batch is not retried by this method.
        if (response.IsSuccessStatusCode)
        {
            SelfLog.WriteLine("Batch sent successfully");
        }
        else
        {
            var responseBody = await response.Content.ReadAsStringAsync();
            var content = await request.Content.ReadAsStringAsync();
            SelfLog.WriteLine("Failed sending log batch {0} - server responded with code {1} and body {2}",
                content,
                response.StatusCode,
                responseBody);
        }
    }

    /// <summary>
    /// Builds one entry. The client info fields are always present, and LoggerName, Exception,
    /// PrinterType and PizzeriaId are added only when their source exists.
    /// </summary>
    private RemoteLogEntry MapToLogEntry(LogEvent logEvent, int? countryId, Uuid? unitId)
    {
        var additionalFields = new Dictionary<string, object>
        {
            ["DeviceModel"] = _clientInfoProvider.DeviceModel,
            ["ClientType"]  = _clientInfoProvider.ClientType,
            ["AppLaunchId"] = _clientInfoProvider.AppLaunchId,
            ["AppVersion"]  = _clientInfoProvider.AppVersion,
        };

        // LoggerName is set only when SourceContext is a scalar. Structured or missing values
        // leave it out.
        if (logEvent.Properties.GetValueOrDefault("SourceContext") is ScalarValue sourceContext)
        {
            additionalFields["LoggerName"] = sourceContext.Value?.ToString()!;
        }

        if (logEvent.Exception != null)
        {
            additionalFields["Exception"] = logEvent.Exception.ToString();
        }

        // Like the logger name, a scalar's raw value is taken, so a string arrives without quotes.
        var printerType = (logEvent.Properties.GetValueOrDefault("PrinterType") as ScalarValue)?.Value?.ToString();

        // An empty printer type is treated as absent and omitted.
        if (!string.IsNullOrEmpty(printerType))
        {
            additionalFields["PrinterType"] = printerType;
        }

        if (unitId.HasValue)
        {
            additionalFields["PizzeriaId"] = unitId;
        }
        
        // Cluster and environment are looked up for each event from the selected server, or the
        // default one.
        var serverLoggingConfig = _serverEndpointsManager.GetSelectedOrDefaultServer().Logging;

        return new RemoteLogEntry
        {
            Level           = ToServerLogLevel(logEvent.Level),
            Content         = logEvent.RenderMessage(),
            ClientTimestamp = logEvent.Timestamp,
            ClusterName     = serverLoggingConfig.Cluster,
            EnvironmentName = serverLoggingConfig.Environment,
            Country         = countryId,
            AdditionalFields = additionalFields
        };
    }

    /// <summary>
    /// Collapses Serilog's six levels into four: Verbose joins Debug and Fatal joins Error. Any
    /// other value throws.
    /// </summary>
    private static LogLevel ToServerLogLevel(LogEventLevel logEventLevel) => logEventLevel switch
    {
        LogEventLevel.Verbose     => LogLevel.Debug,
        LogEventLevel.Debug       => LogLevel.Debug,
        LogEventLevel.Information => LogLevel.Information,
        LogEventLevel.Warning     => LogLevel.Warning,
        LogEventLevel.Error       => LogLevel.Error,
        LogEventLevel.Fatal       => LogLevel.Error,
        _ => throw new ArgumentOutOfRangeException(nameof(logEventLevel), logEventLevel, null)
    };

    public Task OnEmptyBatchAsync() => Task.CompletedTask;
}
