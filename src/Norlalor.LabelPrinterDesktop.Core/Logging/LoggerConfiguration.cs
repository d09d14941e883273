/*
 * Builds the Serilog pipeline from the service provider. It sets the minimum level to Debug,
 * applies settings from IConfiguration and adds the EventId enricher. Sinks are a console sink
 * when a debugger is attached, a rolling file sink, a batched remote sink, and an OTLP sink when a
 * bearer token exists for the selected server's environment and cluster. Initialize either reloads
 * an existing ReloadableLogger or creates a bootstrap logger, and the local Configure callback
 * records the OTLP outcome in captured variables that are reported once the logger is built.
 * Self-log is off while configuring, then routed into the logger under the SelfLog source context,
 * which the remote and OTLP sinks exclude.
 */
using System.Diagnostics;
using Norlalor.LabelPrinterDesktop.Core.Auth;
using Norlalor.LabelPrinterDesktop.Core.Common;
using Norlalor.LabelPrinterDesktop.Core.Logging.Otlp;
using Norlalor.LabelPrinterDesktop.Core.Logging.Remote;
using Norlalor.LabelPrinterDesktop.Core.Server;
using Norlalor.LabelPrinterDesktop.Core.Settings;
using Norlalor.LabelPrinterDesktop.Infrastructure.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Serilog;
using Serilog.Configuration;
using Serilog.Debugging;
using Serilog.Events;
using Serilog.Extensions.Hosting;
using static Norlalor.LabelPrinterDesktop.Core.Logging.Otlp.OtlpBearerTokenProvider;
using ServerConfig = Norlalor.LabelPrinterDesktop.Infrastructure.Configuration.ServerConfig;

namespace Norlalor.LabelPrinterDesktop.Core.Logging;

public static class LoggerConfiguration {
    public static void Initialize(IServiceProvider provider) {
        OtlpConfigInfo? otlpInfo = null;
        Exception? otlpException = null;
        SelfLog.Disable();
        try {
            // A ReloadableLogger made earlier by CreateBootstrapLogger is reconfigured in place,
            // so code already holding Log.Logger picks up the new sinks; otherwise a new bootstrap
            // logger is created.
            if (Log.Logger is ReloadableLogger logger) {
                logger.Reload(Configure);
            } else {
                Log.Logger = Configure(new Serilog.LoggerConfiguration()).CreateBootstrapLogger();
            }
        } finally {
            // Re-enabled in finally so self-log comes back even if configuration throws. Its
            // messages are tagged SourceContext SelfLog, and the remote and OTLP sinks drop that
            // tag, so problems inside those sinks are not sent back to them.
            SelfLog.Enable(message => Log.Logger.ForContext("SourceContext", "SelfLog").Information(message));
        }

        // Runs after the logger is in place, so the OTLP warning or info goes through the new
        // sinks.
        LogConfigurationResult(otlpException, otlpInfo);
        return;

        Serilog.LoggerConfiguration Configure(Serilog.LoggerConfiguration cfg) {
            // Reset at the start of every run of the callback, so the captured values describe
            // only the latest configuration.
            otlpException = null;
            otlpInfo = null;
            cfg.MinimumLevel.Debug();
            // Settings from IConfiguration are applied before the enrichers and sinks added in
            // code; without a registered IConfiguration this step does nothing.
            cfg.ApplyConfiguredLoggingSettings(provider);

            cfg.Enrich.With(new EventIdEnricher());
            if (Debugger.IsAttached) {
                cfg.ConfigureConsole(LogEventLevel.Debug);
            }

            // File and remote sinks get Information and above, while the console, when present,
            // also gets Debug.
            cfg.ConfigureFile(LogEventLevel.Information, provider)
                .ConfigureRemote(LogEventLevel.Information, provider);

            // Errors from the auth enricher or OTLP setup are captured instead of thrown, so the
            // file and remote sinks stay configured. If the enricher throws, otlpInfo stays null
            // and only the warning is logged.
            try {
                otlpInfo = cfg.ConfigureAuthTokenEnricher(provider)
                    .ConfigureOtlp(LogEventLevel.Information, provider);
            } catch (Exception ex) {
                otlpException = ex;
            }

            return cfg;
        }
    }

    private static void LogConfigurationResult(Exception? otlpException, OtlpConfigInfo? otlpInfo) {
        if (otlpException != null) {
            Log.Logger.Warning(otlpException, "Failed to configure OTLP logging, using fallback remote sink");
            return;
        }

        if (otlpInfo is { Configured: true }) {
            Log.Logger.Information("Started sending logs to OTLP {OtlpEndpoint}", otlpInfo.Endpoint);
        } else if (otlpInfo is { Configured: false }) {
            Log.Logger.Warning("OTLP logging is not configured for {OtlpEndpoint}, possibly missing bearer token",
                otlpInfo.Endpoint);
        }
    }

    private static Serilog.LoggerConfiguration ConfigureConsole(this Serilog.LoggerConfiguration config,
        LogEventLevel minLevel) {
        config.WriteTo.Console(minLevel,
            "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}");
        return config;
    }

    private static Serilog.LoggerConfiguration ConfigureFile(this Serilog.LoggerConfiguration config, LogEventLevel minLevel,
        IServiceProvider provider) {
        var pathOptions = provider.GetRequiredService<IOptions<PathOptions>>().Value;
        // Rolls to a new file at 64,000,000 bytes and keeps at most 4 files, so the log files take
        // about 4 × 64,000,000 = 256,000,000 bytes.
        config.WriteTo.File(
            pathOptions.LogFilePath,
            minLevel,
            "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
            retainedFileCountLimit: 4,
            fileSizeLimitBytes: 64_000_000,
            rollOnFileSizeLimit: true);
        return config;
    }

    private static void ConfigureRemote(this Serilog.LoggerConfiguration configuration, LogEventLevel minLevel,
        IServiceProvider provider) {
        // ActivatorUtilities supplies the sink's constructor dependencies from the provider.
        var remoteSink = ActivatorUtilities.CreateInstance<Remote.RemoteSink>(provider);
        // Events go out in batches of up to 100, buffered for up to 3 seconds, with at most 10,000
        // waiting in the queue. The first event waits for its batch instead of being sent
        // immediately.
        var batchingOptions = new BatchingOptions {
            BatchSizeLimit = 100,
            BufferingTimeLimit = TimeSpan.FromSeconds(3),
            EagerlyEmitFirstEvent = false,
            QueueLimit = 10000
        };
        configuration.WriteTo.Conditional(ForScope("SelfLog").Not(),
            sink =>
                sink.Sink(remoteSink, batchingOptions, minLevel));

        Func<LogEvent, bool> ForScope(string expectedScope) {
            return logEvent =>
                logEvent.Properties.GetValueOrDefault("SourceContext") is ScalarValue { Value: string value } &&
                value == expectedScope;
        }

        // FromLogContext lets properties pushed through LogContext, for example by BuildScope,
        // appear on events.
        configuration.Enrich.FromLogContext();
    }

    private record OtlpConfigInfo(Uri Endpoint, bool Configured);

    /// <summary>
    /// Looks up the bearer token in the statically imported Tokens by the selected server's
    /// (Environment, Cluster) pair. With no token or an empty one, no sink is added and Configured
    /// is false. Otherwise an HTTP/protobuf OpenTelemetry sink is added, excluding SelfLog events,
    /// with the token in an Authorization header, and Configured is true. Both results carry the
    /// endpoint for logging.
    /// </summary>
    private static OtlpConfigInfo ConfigureOtlp(this Serilog.LoggerConfiguration configuration, LogEventLevel minLevel,
        IServiceProvider provider) {
        var serverManager = provider.GetRequiredService<ServerEndpointsManager>();
        var clientInfoProvider = provider.GetRequiredService<IClientInfoProvider>();
        var server = serverManager.GetSelectedOrDefaultServer();
        var serverConfigLogging = server.Logging;
        var key = (serverConfigLogging.Environment, serverConfigLogging.Cluster);
        var otlpBearerToken = Tokens.GetValueOrDefault(key);
        if (string.IsNullOrEmpty(otlpBearerToken)) {
            return new OtlpConfigInfo(serverConfigLogging.OtlpEndpoint, false);
        }

        var resourceAttributes = BuildResourceAttributes(server, clientInfoProvider);
        configuration.WriteTo.Conditional(ForScope("SelfLog").Not(),
            sinkConfiguration => sinkConfiguration.OpenTelemetry(
                options => {
                    options.Endpoint = serverConfigLogging.OtlpEndpoint.ToString();
                    options.Protocol = Serilog.Sinks.OpenTelemetry.OtlpProtocol.HttpProtobuf;
                    options.RestrictedToMinimumLevel = minLevel;
                    options.ResourceAttributes = resourceAttributes;
                    options.Headers = new Dictionary<string, string>
                        { ["Authorization"] = $"Bearer {otlpBearerToken}" };
                }
            ));

        Func<LogEvent, bool> ForScope(string expectedScope) {
            return logEvent =>
                logEvent.Properties.GetValueOrDefault("SourceContext") is ScalarValue { Value: string value } &&
                value == expectedScope;
        }

        configuration.Enrich.FromLogContext();
        return new OtlpConfigInfo(serverConfigLogging.OtlpEndpoint, true);
    }

    /// <summary>
    /// Adds an AuthTokenEnricher backed by the registered IAuthStateContext. A resolution failure
    /// here is caught by the caller together with OTLP failures.
    /// </summary>
    private static Serilog.LoggerConfiguration ConfigureAuthTokenEnricher(this Serilog.LoggerConfiguration config,
        IServiceProvider provider) {
        var authContext = provider.GetRequiredService<IAuthStateContext>();
        config.Enrich.With(new AuthTokenEnricher(authContext));
        return config;
    }

    private static void ApplyConfiguredLoggingSettings(this Serilog.LoggerConfiguration configuration,
        IServiceProvider provider) {
        var dependencyInjectionConfiguration = provider.GetService<IConfiguration>();
        if (dependencyInjectionConfiguration == null) {
            return;
        }

        configuration.ReadFrom.Configuration(dependencyInjectionConfiguration);
    }

    /// <summary>
    /// The attributes identify the service, environment, cluster, business and client on every OTLP
    /// export; service.version becomes "unknown" when AppVersion is null.
    /// </summary>
    private static Dictionary<string, object> BuildResourceAttributes(ServerConfig serverConfig,
        IClientInfoProvider clientInfoProvider) {
        return new Dictionary<string, object> {
            ["service.name"] = "label-printer-desktop", ["service.version"] = clientInfoProvider.AppVersion ?? "unknown",
            ["deployment.environment"] = serverConfig.Logging.Environment,
            ["cloud.platform"] = serverConfig.Logging.Cluster, ["business.name"] = serverConfig.Business,
            ["device.model"] = clientInfoProvider.DeviceModel, ["client.type"] = clientInfoProvider.ClientType,
            ["app.launch.id"] = clientInfoProvider.AppLaunchId
        };
    }
}
