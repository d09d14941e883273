/*
 * Assembles the desktop core as the application does: options come from an in-memory JSON config,
 * the core's registrations are added, and the data folder is a fresh temp directory. HTTP, time
 * and every UI and platform service are replaced by fakes. FakeHttp records each request and
 * answers through a replaceable Reply. FakeClock returns a settable time and records requested
 * delays but waits only a millisecond. FakeWindows implements the view, activator, renderer and
 * spooler interfaces and records what the core shows and queues. Tests construct a CoreHost, call
 * Start, drive the core, poll the fakes with Until, and dispose the host to release the provider
 * and remove the folder.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Norlalor.LabelPrinterDesktop.Core;
using Norlalor.LabelPrinterDesktop.Core.Auth;
using Norlalor.LabelPrinterDesktop.Core.Common;
using Norlalor.LabelPrinterDesktop.Core.Printing;
using Norlalor.LabelPrinterDesktop.Core.Rendering;
using Norlalor.LabelPrinterDesktop.Core.Server;
using Norlalor.LabelPrinterDesktop.Core.Server.Auth;
using Norlalor.LabelPrinterDesktop.Core.Settings;
using Norlalor.LabelPrinterDesktop.Core.UI;
using Norlalor.LabelPrinterDesktop.Core.Update;
using Norlalor.LabelPrinterDesktop.Infrastructure.Configuration;

namespace Norlalor.LabelPrinterDesktop.Tests;

/// <summary>Core and Infrastructure joined as Program joins them, with fakes for what 001 provides.</summary>
internal sealed class CoreHost : IDisposable
{
    /// <summary>
    /// Server A is the default. B differs in host, so tests tell the two servers' requests apart by
    /// Uri.Host.
    /// </summary>
    public const string Server = """{"BaseUri":"http://a.test/","Name":"A","Default":true,"Logging":{"Endpoint":"http://a.test/log","OtlpEndpoint":"http://a.test/otlp","Environment":"e","Cluster":"c"}}""";
    public const string OtherServer = """{"BaseUri":"http://b.test/api/","Name":"B","Logging":{"Endpoint":"http://b.test/log","OtlpEndpoint":"http://b.test/otlp","Environment":"e","Cluster":"c"}}""";
    /// <summary>
    /// Both servers plus a 30 second heartbeat interval; this is the config when a test passes
    /// none.
    /// </summary>
    public const string Config = "{\"Servers\":[" + Server + "," + OtherServer + "],\"Heartbeat\":{\"Interval\":\"00:00:30\"}}";

    /// <summary>
    /// A new folder for each host, so parallel tests and a second host in the same test never share
    /// a settings file.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "lpd-tests-" + Guid.NewGuid().ToString("N"));
    public readonly FakeHttp Http = new();
    public readonly FakeClock Clock = new();
    public readonly FakeWindows Ui = new();
    public ServiceProvider Provider { get; }
    public string SettingsPath => Path.Combine(Dir, "settings.json");

    /// <summary>
    /// A null settingsJson writes no settings file. configure runs after every default
    /// registration; with this container the last registration of a service is the one resolved,
    /// which is how tests swap in options or a fetcher client.
    /// </summary>
    public CoreHost(string? settingsJson = null, string config = Config, Action<IServiceCollection>? configure = null)
    {
        Directory.CreateDirectory(Dir);
        if (settingsJson != null) File.WriteAllText(SettingsPath, settingsJson);
        var cfg = new ConfigurationBuilder().AddJsonStream(new MemoryStream(Encoding.UTF8.GetBytes(config))).Build();
        var s = new ServiceCollection();
        s.RegisterOptions(cfg);
        s.AddLabelPrinterDesktopCore(cfg);
        // The data folder is Dir, and tests read the saved settings back from SettingsPath inside
        // it.
        s.AddSingleton(Options.Create(new PathOptions { ApplicationDataFolderPath = Dir }));
        s.AddSingleton<IClock>(Clock);
        // Every client from the HTTP factory sends through the one FakeHttp, so Reply and the
        // recorded calls cover all outgoing traffic.
        s.ConfigureHttpClientDefaults(b => b.ConfigurePrimaryHttpMessageHandler(() => Http));
        // The single FakeWindows object is registered under each interface, so whatever the core
        // does through one interface is visible on the same object.
        foreach (var t in new[] { typeof(IAuthView), typeof(ISettingsView), typeof(ISettingsAuthActivator), typeof(ISettingsUpdateNotificationActivator),
                     typeof(IApplicationUpdater), typeof(IApplicationManager), typeof(IErrorLocalizer), typeof(IClientInfoProvider), typeof(IDataProtector),
                     typeof(IHtmlRenderer), typeof(IDocumentRenderer), typeof(IPrintSpooler) })
            s.AddSingleton(t, Ui);
        configure?.Invoke(s);
        Provider = s.BuildServiceProvider();
    }

    public T Get<T>() where T : notnull => Provider.GetRequiredService<T>();

    /// <summary>What Program does before activating the UI.</summary>
    public CoreHost Start()
    {
        Get<ISettingsStore>().Initialize();
        Get<IAuthTokenStore>().Initialize();
        return this;
    }

    public static string Settings(string? token = "tok", string? server = "http://a.test/", string printers = "[]") =>
        $"{{\"AuthTokeEncrypted\":{(token == null ? "null" : $"\"enc:{token}\"")},\"ServerBaseUri\":{(server == null ? "null" : $"\"{server}\"")},\"Printers\":{printers}}}";

    /// <summary>
    /// Checks the condition every 10 ms and throws TimeoutException once timeoutMs (5 s by default)
    /// has passed. AuthTests awaits that exception to show that a condition never came true.
    /// </summary>
    public static async Task Until(Func<bool> condition, int timeoutMs = 5000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not met");
            await Task.Delay(10);
        }
    }

    public void Dispose()
    {
        Provider.Dispose();
        // A failed directory delete is ignored so that cleanup cannot fail a test.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

/// <summary>
/// Records every request for later inspection and answers it through Reply.
/// </summary>
internal sealed class FakeHttp : HttpMessageHandler
{
    public record Call(HttpMethod Method, Uri Uri, Dictionary<string, string> Headers, string Body);

    private readonly List<Call> _calls = new();
    /// <summary>
    /// Any request a test has not scripted gets 404.
    /// </summary>
    public Func<Call, HttpResponseMessage> Reply = _ => new HttpResponseMessage(HttpStatusCode.NotFound);
    /// <summary>
    /// Requests arrive from background tasks while tests read, so the list is copied under the
    /// lock.
    /// </summary>
    public Call[] Calls { get { lock (_calls) return _calls.ToArray(); } }
    /// <summary>
    /// Matches AbsolutePath exactly, so the host and query are ignored; filter by Uri.Host to
    /// separate servers.
    /// </summary>
    public Call[] To(string path) => Calls.Where(c => c.Uri.AbsolutePath == path).ToArray();

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // A request with no content is recorded with an empty body.
        var body = request.Content == null ? "" : await request.Content.ReadAsStringAsync();
        // Values of a repeated header are joined with commas. Only request headers are kept, so
        // content headers such as Content-Type are not in Headers.
        var call = new Call(request.Method, request.RequestUri!, request.Headers.ToDictionary(h => h.Key, h => string.Join(",", h.Value)), body);
        lock (_calls) _calls.Add(call);
        // Reply runs outside the lock.
        return Reply(call);
    }
}

/// <summary>
/// UtcNow starts at a fixed UTC instant and tests can set it. Delay records each requested duration
/// but waits only 1 ms, so retry and backoff loops finish quickly while their durations stay
/// visible.
/// </summary>
internal sealed class FakeClock : IClock
{
    public DateTime UtcNow { get; set; } = new(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);
    public readonly List<TimeSpan> Delays = new();
    public Task Delay(TimeSpan duration)
    {
        lock (Delays) Delays.Add(duration);
        return Task.Delay(1);
    }
}

/// <summary>The views, activators, platform services and printing parts that 001 provides.</summary>
internal sealed class FakeWindows : IAuthView, ISettingsView, ISettingsAuthActivator, ISettingsUpdateNotificationActivator, IApplicationUpdater,
    IApplicationManager, IErrorLocalizer, IClientInfoProvider, IDataProtector, IHtmlRenderer, IDocumentRenderer, IPrintSpooler, IRootSettingsActivator
{
    /// <summary>
    /// Volatile because the core writes these from background tasks while tests poll them.
    /// </summary>
    public volatile string? PinCode, Error;
    /// <summary>
    /// Updated with Interlocked from the core's threads.
    /// </summary>
    public int Completed, AuthActivations, SettingsActivations, Exits, Restarts;
    public object? SelectedServer { get; set; }
    /// <summary>
    /// The spooler reports these printers, in this unsorted order.
    /// </summary>
    public string[] ConnectedPrinters = { "Zebra", "Argox" };
    public readonly List<string[]> ShownConnectedPrinters = new();
    public readonly List<PrinterSettings[]> ShownPrinters = new();
    public readonly List<string> Html = new();
    public readonly List<(Document Document, string Printer, Func<Task> OnSuccess)> Queue = new();
    /// <summary>
    /// Tests replace Render to block or throw inside the HTML renderer; by default it returns one
    /// byte.
    /// </summary>
    public Func<string, byte[]> Render = html => new byte[] { 1 };

    string IAuthView.PinCode { set => PinCode = value; }
    string IAuthView.Error { set => Error = value; }
    void IAuthView.Complete() => Interlocked.Increment(ref Completed);
    void IAuthView.SetServers(Infrastructure.Configuration.ServerConfig[] servers) { }
    int IAuthView.SelectedServerIndex { set { } }
    public event EventHandler? ServerSelected;
    /// <summary>
    /// Raises ServerSelected as if a user had picked a server in the sign-in view.
    /// </summary>
    public void SelectServer(object server) { SelectedServer = server; ServerSelected?.Invoke(this, EventArgs.Empty); }

    /// <summary>
    /// The lock guards these lists against writes from several core threads.
    /// </summary>
    void ISettingsView.SetConnectedPrinters(IEnumerable<string> printerNames) { lock (this) ShownConnectedPrinters.Add(printerNames.ToArray()); }
    void ISettingsView.SetPrinters(PrinterSettings[] printers) { lock (this) ShownPrinters.Add(printers); }
    void ISettingsView.DisplayPrinterRefreshError() { }
    public event EventHandler<TestLabelRequestedEventArgs>? TestLabelRequested;
    /// <summary>
    /// Accessors that do nothing, for events the tests never raise.
    /// </summary>
    public event EventHandler? LogoutRequested { add { } remove { } }
    public event EventHandler<PrinterChangedEventArgs>? PrinterChanged;
    public event EventHandler? Shown;
    public event EventHandler? Activated { add { } remove { } }
    public void RequestTestLabel(PrinterSettings p) => TestLabelRequested?.Invoke(this, new TestLabelRequestedEventArgs(p));
    public void ChangePrinter(PrinterSettings p, string name) => PrinterChanged?.Invoke(this, new PrinterChangedEventArgs(p, name));
    public void Show() => Shown?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Each activation is counted. The returned window does nothing on Dispose.
    /// </summary>
    IDisposable ISettingsAuthActivator.Activate(Action handleDeactivationRequested) { Interlocked.Increment(ref AuthActivations); return new Window(); }
    IDisposable ISettingsUpdateNotificationActivator.Activate() => new Window();
    IDisposable IRootSettingsActivator.Activate(Action handleDeactivationRequested) { Interlocked.Increment(ref SettingsActivations); return new Window(); }
    private sealed class Window : IDisposable { public void Dispose() { } }
    void IApplicationUpdater.WatchUpdates() { }
    public event EventHandler? UpdateStarted { add { } remove { } }

    /// <summary>
    /// Never cancels, so the core never sees the application stopping.
    /// </summary>
    CancellationToken IApplicationManager.ApplicationStopping => CancellationToken.None;
    public event EventHandler? SessionEndRequested { add { } remove { } }
    public event EventHandler? ActivationRequested { add { } remove { } }
    void IApplicationManager.Exit() => Interlocked.Increment(ref Exits);
    void IApplicationManager.Restart() => Interlocked.Increment(ref Restarts);
    void IApplicationManager.WatchActivationRequests() { }
    void IApplicationManager.PreventAutomaticSleep() { }
    void IApplicationManager.NotifyApplicationStopping() { }

    /// <summary>
    /// Returns the enum name, so tests compare Error with names such as
    /// RegistrationAttemptsLimitExceeded.
    /// </summary>
    string IErrorLocalizer.GetTextFor(ErrorCode errorCode) => errorCode.ToString();
    string IClientInfoProvider.AppLaunchId => "launch";
    string IClientInfoProvider.AppVersion => "1.2.3";
    string IClientInfoProvider.AppVersionWithPrefix => "v1.2.3";
    string IClientInfoProvider.ClientType => "desktop";
    string IClientInfoProvider.DeviceModel => "test";
    string IDataProtector.Encrypt(string value) => "enc:" + value;
    /// <summary>
    /// Decrypt only accepts the "enc:" prefix that Encrypt adds and throws FormatException for
    /// anything else.
    /// </summary>
    string IDataProtector.Decrypt(string value) => value.StartsWith("enc:") ? value.Substring(4) : throw new FormatException("not encrypted");

    Task<byte[]> IHtmlRenderer.Render(string html, Millimeters width, Millimeters height, CancellationToken ct)
    {
        // Every rendered HTML string is recorded so tests can inspect the filled template.
        lock (this) Html.Add(html);
        return Task.FromResult(Render(html));
    }
    /// <summary>
    /// Returns the image unchanged, so a document's content is whatever Render produced.
    /// </summary>
    byte[] IDocumentRenderer.RenderContent(byte[] image, Millimeters width, Millimeters height) => image;
    IReadOnlyCollection<string> IPrintSpooler.GetConnectedPrinters() => ConnectedPrinters;
    /// <summary>
    /// The onSuccess callback is kept, not called, so each test decides when a job counts as
    /// printed.
    /// </summary>
    void IPrintSpooler.AddToQueue(Document document, string printerName, Func<Task> onSuccess) { lock (this) Queue.Add((document, printerName, onSuccess)); }
}
