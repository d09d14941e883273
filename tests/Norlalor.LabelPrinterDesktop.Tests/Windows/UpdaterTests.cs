/*
 * Drives ApplicationUpdater.WatchUpdates with the real UpdateValidator. The test class stands in
 * for the file system, version client, PowerShell, cleaner, extractor, application manager, async
 * helper and clock, and each of these writes a short entry to a log instead of acting. The
 * asserted log is the whole sequence: clean, five version checks with two-minute waits between
 * them, clean, download and extract. It then ends either with the script being copied and launched
 * and the app exiting, or, when no executable was extracted, with a ten-minute back-off.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Norlalor.LabelPrinterDesktop.Core.Common;
using Norlalor.LabelPrinterDesktop.Core.Logging;
using Norlalor.LabelPrinterDesktop.Core.Settings;
using Norlalor.LabelPrinterDesktop.Core.UI;
using Norlalor.LabelPrinterDesktop.Core.Update;

namespace Norlalor.LabelPrinterDesktop.Tests;

/// <summary>ApplicationUpdater with its real UpdateValidator; every other part is this class, writing what it is asked into a log.</summary>
public sealed class UpdaterTests : IFileSystem, IApplicationVersionClient, IPowershellClient, IInstallDirectoryCleaner, IApplicationExtractor,
    IApplicationManager, IAsyncHelper, IClock, IDisposable
{
    /// <summary>
    /// Gives each instance its own temp folder, which Dispose deletes.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "lpd-update-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The versions are served in this order. The download comes only after the three 2.0.0 answers
    /// that follow 1.2.3, so the first 2.0.0 alone isn't enough.
    /// </summary>
    private readonly Queue<string> _versions = new(new[] { "2.0.0", "1.2.3", "2.0.0", "2.0.0", "2.0.0" });
    private readonly List<string> _log = new();
    /// <summary>
    /// Decides whether Extract leaves an App.exe, which picks between the two endings.
    /// </summary>
    private bool _withExecutable;
    /// <summary>
    /// Counts UpdateStarted events with Interlocked, in case the event is raised off the test
    /// thread.
    /// </summary>
    private int _started;

    [Theory]
    [InlineData(true, "copy ~/app/update.ps1 > ~/data/update.ps1|launch ~/data/update.ps1 -ExecutableName \"App\" -InstallDirectory \"~/app\" -LogFile \"~/data/deferred_log.log\"|exit|end")]
    [InlineData(false, "wait 00:10:00|idle")]
    public async Task Update_is_launched_after_three_confirmations_and_an_invalid_one_backs_off(bool withExecutable, string end)
    {
        _withExecutable = withExecutable;
        var config = new ApplicationUpdaterConfig { InstallDirectory = Path.Combine(_dir, "app"), LocalAppDir = Path.Combine(_dir, "data"), ExecutableName = "App" };
        var paths = Options.Create(new PathOptions { ApplicationDataFolderPath = config.LocalAppDir });
        var updater = new ApplicationUpdater(config, this, new DeferredLogsWorker(paths, this, NullLogger<DeferredLogsWorker>.Instance, new JsonSerializerOptionsProvider()),
            this, new FakeWindows(), this, this, new UpdateValidator(config), this, this, this, this, paths, NullLogger<ApplicationUpdater>.Instance);
        updater.UpdateStarted += (_, _) => Interlocked.Increment(ref _started);

        updater.WatchUpdates();
        // The run is over once LogAndRestartOnFail writes end, or once GetLatestVersion runs out
        // of versions and writes idle.
        await CoreHost.Until(() => Log.EndsWith("|end") || Log.EndsWith("|idle"));
        // UpdateStarted fires exactly once in both cases, including the one that then backs off.
        await CoreHost.Until(() => _started == 1);

        var wait = "wait 00:02:00|";
        Assert.Equal("clean|check 2.0.0|" + wait + "check 1.2.3|" + wait + "check 2.0.0|" + wait + "check 2.0.0|" + wait + "check 2.0.0|clean|" +
                     "write ~/data/update.zip|extract ~/data/update.zip > ~/app_new|" + end, Log);
    }

    /// <summary>
    /// Joins entries with a pipe and replaces the temp folder with ~ and backslashes with slashes,
    /// so the expected text doesn't depend on the machine's paths.
    /// </summary>
    private string Log { get { lock (_log) return string.Join("|", _log).Replace(_dir, "~").Replace('\\', '/'); } }
    private void Write(string entry) { lock (_log) _log.Add(entry); }

    Task<DownloadableAppVersion> IApplicationVersionClient.GetLatestVersion(CancellationToken ct)
    {
        lock (_log)
        {
            // An empty queue writes idle and returns a task that never completes, holding the
            // updater there.
            if (_versions.Count == 0) { Write("idle"); return new TaskCompletionSource<DownloadableAppVersion>().Task; }
            var version = _versions.Dequeue();
            Write("check " + version);
            // Each version downloads as a one-byte stream; WriteTo only logs, so the content is
            // never read.
            return Task.FromResult(new DownloadableAppVersion(version, _ => Task.FromResult<Stream>(new MemoryStream(new byte[] { 1 }))));
        }
    }

    void IApplicationExtractor.Extract(string archive, string extractTo)
    {
        Write($"extract {archive} > {extractTo}");
        Directory.CreateDirectory(extractTo);
        // The validator inspects the extracted folder, and only with App.exe present does the
        // copy-and-launch ending follow.
        if (_withExecutable) File.WriteAllText(Path.Combine(extractTo, "App.exe"), "");
    }

    Task IFileSystem.WriteTo(string path, Stream source, CancellationToken ct) { Write("write " + path); return Task.CompletedTask; }
    void IFileSystem.Copy(string source, string destination, bool overwrite) => Write($"copy {source} > {destination}");
    bool IFileSystem.FileExists(string path) => false;
    void IFileSystem.FileDelete(string path) => Write("delete " + path);
    Task<string[]> IFileSystem.ReadAllLinesAsync(string path, CancellationToken ct) => throw new NotSupportedException();
    void IPowershellClient.Launch(string scriptFile, string[] arguments) => Write($"launch {scriptFile} {string.Join(" ", arguments)}");
    void IInstallDirectoryCleaner.CleanInstallationFiles() => Write("clean");
    void IApplicationManager.Exit() => Write("exit");
    /// <summary>
    /// Writes end when the watched task finished cleanly, or fault with its exception otherwise, so
    /// an unexpected error shows up in the log comparison.
    /// </summary>
    void IAsyncHelper.LogAndRestartOnFail(Task task) => Write(task.IsFaulted ? "fault " + task.Exception : "end");
    Task IAsyncHelper.RunOrRestartApp(Func<Task> func) => throw new NotSupportedException();
    DateTime IClock.UtcNow => DateTime.UtcNow;
    /// <summary>
    /// Returns at once so waits take no time; only the requested duration is logged.
    /// </summary>
    Task IClock.Delay(TimeSpan duration) { Write("wait " + duration); return Task.CompletedTask; }

    CancellationToken IApplicationManager.ApplicationStopping => CancellationToken.None;
    event EventHandler? IApplicationManager.SessionEndRequested { add { } remove { } }
    event EventHandler? IApplicationManager.ActivationRequested { add { } remove { } }
    void IApplicationManager.Restart() => Write("restart");
    void IApplicationManager.WatchActivationRequests() { }
    void IApplicationManager.PreventAutomaticSleep() { }
    void IApplicationManager.NotifyApplicationStopping() { }

    public void Dispose()
    {
        // A missing folder raises DirectoryNotFoundException, which is an IOException, so it is
        // ignored along with other IO failures.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }
}
