/*
 * A batched Serilog sink that posts log events as JSON to the front logger endpoint of the
 * selected server. For each batch it waits for the auth token store and reads country and unit ids
 * from the token if one exists. It then maps every event to a RemoteLogEntry carrying client info,
 * event properties and the server's logging cluster and environment, and sends one POST. A
 * non-success response goes to Serilog's SelfLog with both bodies and is not thrown.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Norlalor.LabelPrinterDesktop.Core.Auth;
using Norlalor.LabelPrinterDesktop.Core.Common;
using Norlalor.LabelPrinterDesktop.Core.Server;
using Norlalor.LabelPrinterDesktop.Core.Server.Auth;
using Norlalor.LabelPrinterDesktop.Core.UI;
using Norlalor.Primitives;
using Microsoft.Extensions.Logging;
using Serilog.Core;
using Serilog.Debugging;
using Serilog.Events;

namespace Norlalor.LabelPrinterDesktop.Core.Logging.Remote;

public class RemoteSink: IBatchedLogEventSink, IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly IAuthTokenStore _tokenStore;
    private readonly ServerEndpointsManager _serverEndpointsManager;
    private readonly IClock _clock;
    private readonly IClientInfoProvider _clientInfoProvider;
    private readonly JsonSerializerOptions _jsonSerializerOptions;
    private readonly IApplicationManager _applicationManager;
    
    public RemoteSink(
        IHttpClientFactory httpClientFactory,
        IAuthTokenStore tokenStore,
        ServerEndpointsManager serverEndpointsManager,
        IClock clock,
        IClientInfoProvider clientInfoProvider,
        JsonSerializerOptionsProvider jsonSerializerOptionsProvider,
        IApplicationManager applicationManager
    )
    {
        _httpClient = httpClientFactory.CreateClient(Constants.NamedHttpClients.LoggingSink);
        _tokenStore = tokenStore;
        _serverEndpointsManager = serverEndpointsManager;
        _clock = clock;
        _clientInfoProvider = clientInfoProvider;
        _jsonSerializerOptions = jsonSerializerOptionsProvider.ForHttpClient();
        _applicationManager = applicationManager;
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }

    public async Task EmitBatchAsync(IReadOnlyCollection<LogEvent> batch)
    {
        SelfLog.WriteLine("Sending batch");
        
        var request = new HttpRequestMessage();
        request.Method = HttpMethod.Post;
        request.RequestUri = _serverEndpointsManager.FrontLoggerUri;
        // Stamped with the send time in round-trip "O" format, apart from each event's own
        // ClientTimestamp.
        request.Headers.Add("X-Batch-Client-Timestamp", _clock.UtcNow.ToString("O"));
        
        // The wait for the token store is cut short when the application is stopping; WaitAsync
        // then throws and the batch is not sent.
        await _tokenStore.WaitForInitialization().WaitAsync(_applicationManager.ApplicationStopping);
        // Do NOT throw if token is not available. Send unauthorized logs, we don't want to lose logs.
        var token = _tokenStore.GetAuthToken();
        // With no token both ids stay null, so entries carry no Country and no token-derived
        // PizzeriaId.
        var countryId = token?.GetCountryIdFromAuthToken();
        var unitId = token?.GetUnitIdFromAuthToken();
        
        // The Select is lazy; events are mapped when the JSON content is serialized.
        request.Content = JsonContent.Create(
            batch.Select(e => MapToLogEntry(e, countryId, unitId)),
            options: _jsonSerializerOptions
        );
        
        // Exceptions from SendAsync are not caught here and reach the caller.
        var response = await _httpClient.SendAsync(request);
        if (response.IsSuccessStatusCode)
        {
            SelfLog.WriteLine("Batch sent successfully");
        }
        else
        {
            // On failure the request body is read back into the SelfLog message along with the
            // status and response body.
            var responseBody = await response.Content.ReadAsStringAsync();
            var requestContent = await request.Content.ReadAsStringAsync();
            SelfLog.WriteLine("Failed sending log batch {0} - server responded with code {1} and body {2}", requestContent, response.StatusCode, responseBody);
        }
    }

    /// <summary>
    /// Client info is added first, then event properties, which overwrite a client field of the
    /// same name, so a property named AppVersion replaces the provider's value.
    /// </summary>
    private RemoteLogEntry MapToLogEntry(LogEvent logEvent, int? countryId, Uuid? unitId)
    {
        var fields = new Dictionary<string, object?>
        {
            ["DeviceModel"] = _clientInfoProvider.DeviceModel,
            ["ClientType"] = _clientInfoProvider.ClientType,
            ["AppLaunchId"] = _clientInfoProvider.AppLaunchId,
            ["AppVersion"] = _clientInfoProvider.AppVersion,
        };
        foreach (var (key, value) in logEvent.Properties)
        {
            // SourceContext becomes LoggerName only when it is a scalar; any other form is
            // dropped.
            if (key == "SourceContext")
            {
                if (value is ScalarValue scalarValue)
                    fields["LoggerName"] = scalarValue.Value?.ToString();
            }
            else
                fields[key] = ConvertPropertyValue(value);
        }

        if (logEvent.Exception != null)
        {
            fields["Exception"] = logEvent.Exception.ToString();
        }

        // A PizzeriaId already supplied by an event property wins over the token's unit id.
        if (unitId != null && !fields.ContainsKey("PizzeriaId"))
        {
            fields["PizzeriaId"] = unitId;
        }

        // Read per entry, so cluster and environment follow whichever server is selected at
        // mapping time.
        var loggingConfig = _serverEndpointsManager.GetSelectedOrDefaultServer().Logging;
        return new RemoteLogEntry
        {
            Level = ToServerLogLevel(logEvent.Level),
            Content = logEvent.RenderMessage(),
            ClientTimestamp = logEvent.Timestamp,
            ClusterName = loggingConfig.Cluster,
            EnvironmentName = loggingConfig.Environment,
            Country = countryId,
            AdditionalFields = fields
        };
    }
    
    /// <summary>
    /// Flattens Serilog values recursively for JSON: scalars to raw values, sequences to arrays,
    /// and structures and dictionaries to string-keyed dictionaries. A null dictionary key becomes
    /// an empty string, and two keys with the same string form make ToDictionary throw.
    /// </summary>
    private static object? ConvertPropertyValue(LogEventPropertyValue value)
    {
        return value switch
        {
            ScalarValue scalar => scalar.Value,
            SequenceValue seq => seq.Elements.Select(ConvertPropertyValue).ToArray(),
            StructureValue str => str.Properties.ToDictionary(x => x.Name, x => ConvertPropertyValue(x.Value)),
            DictionaryValue dict => dict.Elements.ToDictionary(x => x.Key.Value?.ToString() ?? string.Empty, x => ConvertPropertyValue(x.Value)),
            _ => value.ToString()
        };
    }

    /// <summary>
    /// Verbose maps to Debug and Fatal to Error; a value outside the enum throws.
    /// </summary>
    private static LogLevel ToServerLogLevel(LogEventLevel logEventLevel) =>
        logEventLevel switch
        {
            LogEventLevel.Verbose => LogLevel.Debug,
            LogEventLevel.Debug => LogLevel.Debug,
            LogEventLevel.Information => LogLevel.Information,
            LogEventLevel.Warning => LogLevel.Warning,
            LogEventLevel.Error => LogLevel.Error,
            LogEventLevel.Fatal => LogLevel.Error,
            _ => throw new ArgumentOutOfRangeException(nameof(logEventLevel), logEventLevel, null)
        };

    /// <summary>
    /// Empty batches send no request.
    /// </summary>
    public Task OnEmptyBatchAsync()
    {
        return Task.CompletedTask;
    }
}
