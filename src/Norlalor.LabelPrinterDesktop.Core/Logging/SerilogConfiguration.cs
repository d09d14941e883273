/*
 * Builds the global Serilog logger with console, rolling file and remote sinks, then sends
 * Serilog's own diagnostic messages back through that logger. The provider must be able to supply
 * PathOptions and RemoteSink's constructor dependencies. Remote output excludes those diagnostic
 * messages, so the sink's reports about itself are not posted back.
 */
using Serilog;
using Serilog.Debugging;
using Serilog.Events;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Norlalor.LabelPrinterDesktop.Core.Common;
using Microsoft.Extensions.Options;
using Norlalor.LabelPrinterDesktop.Core.Settings;

namespace Norlalor.LabelPrinterDesktop.Core.Logging;

public static class SerilogConfiguration
{
    public static void Initialize(IServiceProvider provider)
    {
        // The global Debug minimum drops Verbose for every sink. Each sink's own level can only
        // raise it further.
        Log.Logger = new Serilog.LoggerConfiguration()
            .MinimumLevel.Debug()
            .ConfigureConsole(LogEventLevel.Debug)   
            // File: Information and higher (Debug events are automatically filtered out)
            .ConfigureFile(LogEventLevel.Information, provider)
            // Remote: Information and higher
            .ConfigureRemote(LogEventLevel.Information, provider)
            .CreateLogger();

        // This runs after Log.Logger is assigned, so SelfLog lines reach the new logger tagged
        // with SourceContext "SelfLog".
        SelfLog.Enable(message =>
        {
            Log.Logger.ForContext("SourceContext", "SelfLog").Information(message);
        });
    }

    private static Serilog.LoggerConfiguration ConfigureConsole(this Serilog.LoggerConfiguration config, LogEventLevel minLevel)
    {
        config.WriteTo.Console(minLevel);
        return config;
    }

    private static Serilog.LoggerConfiguration ConfigureFile(
        this Serilog.LoggerConfiguration config,
        LogEventLevel minLevel,
        IServiceProvider provider)
    {
        var options = provider.GetRequiredService<IOptions<PathOptions>>().Value;

        // Each file is capped at 64,000,000 bytes before rolling to a new one, and four files are
        // kept. Setting shared to false means the file is not opened for multi-process writing.
        config.WriteTo.File(
            path: options.LogFilePath,
            restrictedToMinimumLevel: minLevel,
            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
            fileSizeLimitBytes: 64_000_000,
            rollOnFileSizeLimit: true,
            shared: false,
            retainedFileCountLimit: 4
        );
        return config;
    }
    
    private static Serilog.LoggerConfiguration ConfigureRemote(
        this Serilog.LoggerConfiguration configuration,
        LogEventLevel minLevel,
        IServiceProvider provider)
    {
        // RemoteSink is constructed with its arguments resolved from the provider, without needing
        // a registration of its own.
        var remoteSink = ActivatorUtilities.CreateInstance<RemoteSink>(provider);

        // A batch holds up to 100 events and is flushed at least every 3 seconds. Because the
        // first event is not emitted eagerly, it waits like the rest. At most 10000 events are
        // queued.
        var batchingOptions = new Serilog.Configuration.BatchingOptions
        {
            BatchSizeLimit         = 100,
            BufferingTimeLimit     = TimeSpan.FromSeconds(3),
            EagerlyEmitFirstEvent  = false,
            QueueLimit             = 10000
        };
        // The condition passes ForScope("SelfLog") through Not. It is keyed on the SourceContext
        // that Initialize gives to re-logged SelfLog messages, such as RemoteSink's send reports.
        configuration
            .WriteTo.Conditional(
                ForScope("SelfLog").Not(),
                sinkConfiguration => sinkConfiguration.Sink(remoteSink, batchingOptions, minLevel));

        return configuration.Enrich.FromLogContext();

        // Yields true only when SourceContext is a string equal to the given scope. A missing or
        // non-string context yields false.
        Func<LogEvent, bool> ForScope(string expectedScope)
        {
            return logEvent =>
            {
                if (logEvent.Properties.GetValueOrDefault("SourceContext") is ScalarValue { Value: string scope })
                    return scope == expectedScope;
                return false;
            };
        }
    }
}
