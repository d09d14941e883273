/*
 * Tests the desktop core's label pipeline: the test-label button, the settings window's printer
 * list and saved choice, when sign-in opens, deduplication by label id, the timeout filter,
 * stopping the processor, the fetcher's restart delay, and the receive, print and confirm flow.
 * Most tests build a CoreHost, resolve a core service, and check what FakeWindows recorded
 * (rendered HTML, queued jobs) or what FakeHttp received. Some use CoreHost's configure hook to
 * supply options with short timings or a scripted ILabelFetcherClient.
 */
using System.Diagnostics;
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Norlalor.LabelPrinterDesktop.Core.Labels;
using Norlalor.LabelPrinterDesktop.Core.Labels.Deduplication;
using Norlalor.LabelPrinterDesktop.Core.Labels.Timeout;
using Norlalor.LabelPrinterDesktop.Core.Server.Auth;
using Norlalor.LabelPrinterDesktop.Core.Server.LabelFetching;
using Norlalor.LabelPrinterDesktop.Core.Settings;
using Polly.Timeout;

namespace Norlalor.LabelPrinterDesktop.Tests;

public class LabelTests
{
    /// <summary>
    /// Label type 0 on printer "Zebra" with width 58 and height 40.
    /// </summary>
    private static readonly PrinterSettings Zebra = new(0, "Packaging", "Zebra", 58, 40);
    /// <summary>
    /// The label id, a template that exists in the core, label type 0, no fields and one copy, in
    /// the argument order the fetch test uses.
    /// </summary>
    private static Label TestLabel(string id) => new(id, "TestCommonTemplate", 0, new Dictionary<string, object>(), 1);

    [Fact]
    public async Task Test_label_button_prints_the_embedded_template_at_the_label_size()
    {
        using var host = new CoreHost(CoreHost.Settings()).Start();
        using var scope = host.Provider.CreateScope();
        // Resolving the interactor in a live scope is enough for the test-label request to be
        // handled; Activate is not called.
        scope.ServiceProvider.GetRequiredService<SettingsInteractor>();
        host.Ui.RequestTestLabel(Zebra);
        await CoreHost.Until(() => host.Ui.Queue.Count == 1);
        var (document, printer, _) = host.Ui.Queue[0];
        Assert.Equal(("Zebra", 58, 40, (short)1), (printer, document.Width.Value, document.Height.Value, document.Copies));
        var html = Assert.Single(host.Ui.Html);
        // The test expects the template to be filled with the label's pixel size, the version from
        // IClientInfoProvider and the current year, with no "{{" placeholders left.
        Assert.Contains("width: 444px; height: 300px;", html);
        Assert.Contains("444 x 300 px", html);
        Assert.Contains("Version 1.2.3", html);
        Assert.Contains(DateTime.Now.Year.ToString(), html);
        Assert.DoesNotContain("{{", html);
    }

    /// <summary>
    /// The server's label types: type 0 at 58 by 40 and type 1 at 30 by 20.
    /// </summary>
    private const string PrinterTypes = """{"printerTypes":[{"labelType":0,"displayName":"Packaging","labelWidth":58,"labelHeight":40},{"labelType":1,"displayName":"Preps","labelWidth":30,"labelHeight":20}]}""";

    [Fact]
    public async Task Settings_window_lists_printers_merges_the_server_label_types_and_saves_the_choice()
    {
        // The saved type 0 entry has an old display name and size, but its printer Argox should be
        // kept.
        using var host = new CoreHost(CoreHost.Settings(printers: """[{"LabelType":0,"DisplayName":"Old","PrinterName":"Argox","LabelWidth":40,"LabelHeight":110}]""")).Start();
        host.Http.Reply = _ => FakeHttp.Json(PrinterTypes);
        using var scope = host.Provider.CreateScope();
        scope.ServiceProvider.GetRequiredService<SettingsInteractor>().Activate();
        // The test waits for the second list shown; index 1 must already contain the type 1 entry
        // from the server.
        await CoreHost.Until(() => host.Ui.ShownPrinters.Count == 2);
        // From the spooler's {"Zebra","Argox"}, the window is expected to get an empty entry first
        // and then the names in sorted order.
        Assert.Equal(new[] { "", "Argox", "Zebra" }, host.Ui.ShownConnectedPrinters.Single());
        // The printer-types request carries the unprotected token in an AuthToken header.
        Assert.Equal("tok", host.Http.To("/printer-types").Single().Headers["AuthToken"]);
        host.Ui.ChangePrinter(host.Ui.ShownPrinters[1].Single(p => p.LabelType == 1), "Zebra");

        // A second host reading the saved file checks that the choice persisted: type 0 keeps
        // Argox but takes the server's name and size, and type 1 gets Zebra.
        using var reread = new CoreHost(File.ReadAllText(host.SettingsPath)).Start();
        Assert.Equal(new[] { new PrinterSettings(0, "Packaging", "Argox", 58, 40), new PrinterSettings(1, "Preps", "Zebra", 30, 20) },
            reread.Get<ISettingsStore>().PrintSettings.Get().GetPrinters().OrderBy(p => p.LabelType));
    }

    /// <summary>
    /// With both a token and a server, no sign-in opens and the printer list is shown twice. A
    /// missing token or a missing server opens sign-in once and the list is shown once. A 401 opens
    /// sign-in and clears the stored token.
    /// </summary>
    [Theory]
    [InlineData("tok", "http://a.test/", 200, 0)]
    [InlineData(null, "http://a.test/", 200, 1)]
    [InlineData("tok", null, 200, 1)]
    [InlineData("tok", "http://a.test/", 401, 1)]
    public async Task Settings_window_opens_sign_in_without_a_server_or_token_or_when_the_token_is_rejected(string? token, string? server, int status, int signIns)
    {
        using var host = new CoreHost(CoreHost.Settings(token, server)).Start();
        host.Http.Reply = _ => FakeHttp.Json(PrinterTypes, (HttpStatusCode)status);
        using var scope = host.Provider.CreateScope();
        scope.ServiceProvider.GetRequiredService<SettingsInteractor>().Activate();
        host.Ui.Show();
        await CoreHost.Until(() => status == 401 ? host.Ui.AuthActivations > 0 : host.Ui.ShownPrinters.Count == (signIns == 0 ? 2 : 1));
        Assert.Equal(signIns, host.Ui.AuthActivations);
        Assert.Equal(status == 401 ? null : token, host.Get<IAuthTokenStore>().GetAuthToken());
    }

    [Theory]
    [InlineData("a", 0, 1)]
    [InlineData("b", 0, 2)]
    [InlineData("a", 700, 2)]
    public async Task Label_ids_seen_within_the_window_are_not_printed_again(string secondId, int waitMs, int printed)
    {
        // The 300 ms expiry sets the window: the same id at 0 ms is skipped, a different id is
        // printed, and the same id after 700 ms is printed again.
        using var host = new CoreHost(CoreHost.Settings(),
            configure: s => s.AddSingleton(Options.Create(new DeduplicationFilterOptions { Expiration = TimeSpan.FromMilliseconds(300) }))).Start();
        var processor = host.Get<ILabelProcessor>();
        await processor.HandleLabel(TestLabel("a"), Zebra, _ => Task.CompletedTask, default);
        await Task.Delay(waitMs);
        await processor.HandleLabel(TestLabel(secondId), Zebra, _ => Task.CompletedTask, default);
        Assert.Equal(printed, host.Ui.Queue.Count);
    }

    [Fact]
    public async Task A_label_id_delivered_again_while_the_first_is_still_rendering_is_not_printed_twice()
    {
        using var host = new CoreHost(CoreHost.Settings()).Start();
        using var rendering = new ManualResetEventSlim();
        // The first label blocks inside the renderer until rendering is set, so the duplicate
        // arrives while the first is still in progress.
        host.Ui.Render = _ => { rendering.Wait(); return new byte[] { 1 }; };
        var processor = host.Get<ILabelProcessor>();
        var first = Task.Run(() => processor.HandleLabel(TestLabel("a"), Zebra, _ => Task.CompletedTask, default));
        // Sends the duplicate only after the first label's HTML has reached the renderer.
        await CoreHost.Until(() => host.Ui.Html.Count == 1);
        var second = processor.HandleLabel(TestLabel("a"), Zebra, _ => Task.CompletedTask, default);
        rendering.Set();
        await Task.WhenAll(first, second);
        Assert.Single(host.Ui.Queue);
    }

    /// <summary>
    /// Ends the chain by running the delegate with the token the filter passes down.
    /// </summary>
    private sealed class Next(Func<CancellationToken, Task> handle) : ILabelProcessor
    {
        public Task Stop(CancellationToken ct) => Task.CompletedTask;
        public Task HandleLabel(Label label, PrinterSettings printerSettings, LabelProcessorCallback onSuccess, CancellationToken ct) => handle(ct);
    }

    /// <summary>
    /// Only a timeout the filter itself raises would be handled; an inner TimeoutRejectedException,
    /// any other failure and cancellation must all reach the caller.
    /// </summary>
    [Theory]
    [InlineData("ok", null)]
    [InlineData("inner timeout", typeof(TimeoutRejectedException))]
    [InlineData("failure", typeof(InvalidOperationException))]
    [InlineData("cancelled", typeof(OperationCanceledException))]
    public async Task Timeout_filter_rethrows_everything_but_its_own_timeout(string inner, Type? thrown)
    {
        using var cts = new CancellationTokenSource();
        var filter = new TimeoutFilter(new Next(async ct =>
        {
            // Cancels the caller's token and then waits on the token the filter passed down, so
            // this ends only if cancellation flows through the filter.
            if (inner == "cancelled") { cts.Cancel(); await Task.Delay(Timeout.Infinite, ct); }
            if (inner == "inner timeout") throw new TimeoutRejectedException();
            if (inner == "failure") throw new InvalidOperationException();
        }), NullLogger<TimeoutFilter>.Instance);
        var handle = () => filter.HandleLabel(TestLabel("a"), Zebra, _ => Task.CompletedTask, cts.Token);
        if (thrown == null) await handle();
        else Assert.IsAssignableFrom(thrown, await Assert.ThrowsAnyAsync<Exception>(handle));
    }

    /// <summary>
    /// StopTimeout is 1 s. With nothing queued, or with a failed render, Stop returns at once. A
    /// job that succeeds after 200 ms ends the wait early, so Stop takes at least 150 ms. A job
    /// that never succeeds holds Stop for the whole second. In every row a label sent after Stop
    /// must not be queued.
    /// </summary>
    [Theory]
    [InlineData("none", 0, 500)]
    [InlineData("render failed", 0, 500)]
    [InlineData("printed later", 150, 900)]
    [InlineData("never printed", 950, 3000)]
    public async Task Stop_waits_for_labels_in_progress_up_to_the_timeout_and_drops_new_ones(string label, int minMs, int maxMs)
    {
        using var host = new CoreHost(CoreHost.Settings(),
            configure: s => s.AddSingleton(Options.Create(new LabelProcessorOptions { StopTimeout = TimeSpan.FromSeconds(1) }))).Start();
        var processor = host.Get<ILabelProcessor>();
        if (label == "render failed") host.Ui.Render = _ => throw new InvalidOperationException();
        if (label != "none") await processor.HandleLabel(TestLabel("a"), Zebra, _ => Task.CompletedTask, default);
        // Calls the queued job's onSuccess after 200 ms, as happens once the job has left the
        // printer queue.
        if (label == "printed later") _ = Task.Delay(200).ContinueWith(_ => host.Ui.Queue[0].OnSuccess());
        var watch = Stopwatch.StartNew();
        await processor.Stop(default);
        Assert.InRange(watch.ElapsedMilliseconds, minMs, maxMs);
        var queued = host.Ui.Queue.Count;
        await processor.HandleLabel(TestLabel("b"), Zebra, _ => Task.CompletedTask, default);
        Assert.Equal(queued, host.Ui.Queue.Count);
    }

    /// <summary>
    /// One stop gives no delay. Two stops 10 s apart give 1.5 to 2.5 s, three give 3 to 5 s, eight
    /// give 24 to 40 s. After a 70 s gap with no stop, the fourth stop gives no delay again.
    /// </summary>
    [Theory]
    [InlineData(new double[] { 0 }, null, null)]
    [InlineData(new double[] { 0, 10 }, 1.5, 2.5)]
    [InlineData(new double[] { 0, 10, 20 }, 3.0, 5.0)]
    [InlineData(new double[] { 0, 10, 20, 30, 40, 50, 60, 70 }, 24.0, 40.0)]
    [InlineData(new double[] { 0, 10, 20, 90 }, null, null)]
    public void Restart_delay_grows_for_repeated_stops_and_resets_after_a_quiet_minute(double[] stopsAtSeconds, double? minSeconds, double? maxSeconds)
    {
        var policy = new LabelFetcherRestartPolicy();
        var start = new DateTime(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        TimeSpan? delay = null;
        foreach (var s in stopsAtSeconds) delay = policy.GetDelayDuration(start.AddSeconds(s));
        if (minSeconds == null) Assert.Null(delay);
        else Assert.InRange(delay!.Value.TotalSeconds, minSeconds.Value, maxSeconds!.Value);
    }

    /// <summary>
    /// Records the tokens passed to Start and each confirmation. Stop raises the graceful stopped
    /// event unless StopFails is set, in which case it throws.
    /// </summary>
    private sealed class FakeFetcherClient : ILabelFetcherClient
    {
        public readonly List<string> Starts = new();
        public readonly List<(string, int)> Confirmed = new();
        public event EventHandler<LabelReceivingStoppedEventArgs>? Stopped;
        public event EventHandler<LabelReceivedEventArgs>? LabelReceived;
        public Task Start(string authToken, CancellationToken ct) { lock (Starts) Starts.Add(authToken); return Task.CompletedTask; }
        public bool StopFails;
        public Task Stop(CancellationToken ct)
        {
            if (StopFails) throw new IOException("network");
            Raise(LabelReceivingStoppedEventArgs.Gracefully);
            return Task.CompletedTask;
        }
        public Task ConfirmLabelPrinting(string labelId, int labelType, CancellationToken ct) { Confirmed.Add((labelId, labelType)); return Task.CompletedTask; }
        public void Raise(LabelReceivingStoppedEventArgs e) => Stopped?.Invoke(this, e);
        public void Receive(Label label, PrinterSettings printer) => LabelReceived?.Invoke(this, new LabelReceivedEventArgs(label, printer));
    }

    /// <summary>
    /// Every HTTP request is answered with refreshedToken, and the test expects the client to be
    /// started with that token rather than the stored "tok".
    /// </summary>
    private static (CoreHost, FakeFetcherClient) Fetching(string refreshedToken)
    {
        var client = new FakeFetcherClient();
        var host = new CoreHost(CoreHost.Settings(), configure: s => s.AddSingleton<ILabelFetcherClient>(client)).Start();
        host.Http.Reply = c => FakeHttp.Json($"{{\"token\":\"{refreshedToken}\"}}");
        return (host, client);
    }

    [Fact]
    public async Task Labels_from_the_server_are_printed_and_confirmed_once_the_job_has_left_the_queue()
    {
        var (host, client) = Fetching("tok2");
        using var _ = host;
        await host.Get<LabelFetcher>().Start(default);
        Assert.Equal("tok2", client.Starts[0]);
        // Label type 3 on both the label and the printer, with 2 copies.
        client.Receive(new Label("L1", "TestCommonTemplate", 3, new Dictionary<string, object>(), 2), Zebra with { LabelType = 3 });
        var (document, printer, onSuccess) = Assert.Single(host.Ui.Queue);
        Assert.Equal(("L1", "Zebra", (short)2), (document.Name, printer, document.Copies));
        // Nothing is confirmed while the job is only queued.
        Assert.Empty(client.Confirmed);
        // Running onSuccess confirms the label id together with its label type.
        await onSuccess();
        Assert.Equal(new[] { ("L1", 3) }, client.Confirmed);
    }

    /// <summary>
    /// An unhandled stop restarts receiving and keeps the token. A rejected token signs out and
    /// does not restart. A stop by the program is graceful and does not restart. After a failed
    /// Stop, Start must return without calling the client's Start again.
    /// </summary>
    [Theory]
    [InlineData("unhandled", 2, "tok")]
    [InlineData("token rejected", 1, null)]
    [InlineData("stopped by the program", 1, "tok")]
    [InlineData("stop failed, started again", 1, "tok")]
    public async Task Label_receiving_restarts_after_unplanned_stops_and_signs_out_on_a_rejected_token(string stop, int starts, string? token)
    {
        var (host, client) = Fetching("tok");
        using var _ = host;
        var fetcher = host.Get<LabelFetcher>();
        await fetcher.Start(default);
        if (stop == "unhandled") client.Raise(LabelReceivingStoppedEventArgs.UnhandledException);
        if (stop == "token rejected") client.Raise(LabelReceivingStoppedEventArgs.AuthTokenRejected);
        if (stop == "stopped by the program") await fetcher.Stop(default);
        if (stop == "stop failed, started again")
        {
            client.StopFails = true;
            await Assert.ThrowsAsync<IOException>(() => fetcher.Stop(default));
            var start = fetcher.Start(default);
            // WhenAny against a 2 s delay checks that Start does not hang after the failed Stop.
            Assert.Same(start, await Task.WhenAny(start, Task.Delay(2000)));
        }
        // Leaves time for any restart to run; the fake clock's delays last only 1 ms.
        await Task.Delay(200);
        Assert.Equal(starts, client.Starts.Count);
        Assert.Equal(token, host.Get<IAuthTokenStore>().GetAuthToken());
    }
}
