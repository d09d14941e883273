/*
 * Checks two logging paths against a started CoreHost. The first checks that entries are posted
 * over HTTP to the server's /log endpoint with fields taken from a label scope. The second checks
 * that a faulting task is written to the log file before the app restarts. Each test calls
 * LoggerConfiguration.Initialize on the host's provider first and calls Log.CloseAndFlush before
 * asserting, so buffered entries are written out before they are read.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Norlalor.LabelPrinterDesktop.Core.Common;
using Norlalor.LabelPrinterDesktop.Core.Labels;
using Norlalor.LabelPrinterDesktop.Core.Logging;
using Norlalor.LabelPrinterDesktop.Core.Settings;
using Log = Serilog.Log;

namespace Norlalor.LabelPrinterDesktop.Tests;

/// <summary>LoggerConfiguration sets Serilog's global logger, and disposing any host closes it, so these run alone.</summary>
[CollectionDefinition(nameof(LoggingTests), DisableParallelization = true)]
public class LoggingCollection;

[Collection(nameof(LoggingTests))]
public class LoggingTests
{
    [Fact]
    public void Remote_entries_reach_the_selected_servers_logging_endpoint_with_the_label_scope()
    {
        using var host = new CoreHost(CoreHost.Settings(token: null)).Start();
        // Every HTTP call is answered 200 OK, so the sink's posts succeed and are recorded like
        // any other call.
        host.Http.Reply = _ => new HttpResponseMessage(HttpStatusCode.OK);
        LoggerConfiguration.Initialize(host.Provider);
        var logger = host.Get<ILogger<LoggingTests>>();
        using (logger.CreateScope(new Label("label-7", "TestCommonTemplate", 0, new Dictionary<string, object>(), 1), "PrintV2"))
            logger.LogInformation("Printing");
        // Flushing sends the batched entries, so the /log calls exist only after this line.
        Log.CloseAndFlush();

        // Each /log body is a JSON array of entries, so all bodies are flattened into one list
        // before the single Printing entry is picked.
        var entries = host.Http.To("/log").SelectMany(c => JsonDocument.Parse(c.Body).RootElement.EnumerateArray()).ToArray();
        var printing = entries.Single(e => e.GetProperty("content").GetString() == "Printing");
        var fields = printing.GetProperty("additionalFields");
        Assert.Equal("label-7", fields.GetProperty("LabelId").GetString());
        Assert.Equal("PrintV2", fields.GetProperty("SignalRMethod").GetString());
        Assert.Equal("test", fields.GetProperty("DeviceModel").GetString());
    }

    [Fact]
    public async Task A_faulting_task_is_logged_and_restarts_the_app()
    {
        using var host = new CoreHost(CoreHost.Settings(token: null)).Start();
        LoggerConfiguration.Initialize(host.Provider);

        // The thrown exception faults the task, which must be logged at fatal level and cause
        // exactly one restart through the host's UI fake.
        await host.Get<IAsyncHelper>().RunOrRestartApp(() => throw new InvalidOperationException("hub gone"));
        Log.CloseAndFlush();

        Assert.Equal(1, host.Ui.Restarts);
        // The file sink writes to the path from PathOptions, so the log is read from there after
        // the flush.
        var log = File.ReadAllText(host.Get<IOptions<PathOptions>>().Value.LogFilePath);
        Assert.Contains("[FTL] Application closed by the unhandled message", log);
        Assert.Contains("hub gone", log);
    }
}
