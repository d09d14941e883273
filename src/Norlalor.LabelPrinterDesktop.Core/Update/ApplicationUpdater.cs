/*
 * Runs a background loop that polls the server for the latest version. Once enough consecutive
 * polls report a version different from the running one, it downloads, extracts and validates the
 * update, launches the PowerShell updater script, and exits the application. Before the first poll
 * it processes deferred logs and removes leftovers of earlier updates. The confirmation counter is
 * the only state kept across iterations. Failures inside an iteration are logged and retried after
 * the normal interval.
 */
using Norlalor.LabelPrinterDesktop.Core.Common;
using Norlalor.LabelPrinterDesktop.Core.Logging;
using Norlalor.LabelPrinterDesktop.Core.Server;
using Norlalor.LabelPrinterDesktop.Core.Settings;
using Norlalor.LabelPrinterDesktop.Core.UI;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Threading.Channels;

namespace Norlalor.LabelPrinterDesktop.Core.Update;

public class ApplicationUpdater : IApplicationUpdater
{
    private readonly ApplicationUpdaterConfig _config;
    private readonly IInstallDirectoryCleaner _installDirectoryCleaner;
    private readonly DeferredLogsWorker _deferredLogsWorker;
    private readonly IApplicationVersionClient _versionClient;
    private readonly IClientInfoProvider _clientInfoProvider;
    private readonly IFileSystem _fileSystem;
    private readonly IApplicationExtractor _extractor;
    private readonly IUpdateValidator _validator;
    private readonly IPowershellClient _powershell;
    private readonly IClock _clock;
    private readonly IApplicationManager _applicationManager;
    private readonly IAsyncHelper _asyncHelper;
    private readonly PathOptions _paths;
    private readonly ILogger<ApplicationUpdater> _logger;

    /// <summary>
    /// Counts consecutive polls whose server version differed from the running version. A matching
    /// version resets it to zero, and only ExecuteAsync changes it, through ShouldInstall.
    /// </summary>
    private int _updateRequiredConfirmsCounter = 0;

    public event EventHandler UpdateStarted = (_, _) => { };

    public ApplicationUpdater(
        ApplicationUpdaterConfig config,
        IInstallDirectoryCleaner installDirectoryCleaner,
        DeferredLogsWorker deferredLogsWorker,
        IApplicationVersionClient versionClient,
        IClientInfoProvider clientInfoProvider,
        IFileSystem fileSystem,
        IApplicationExtractor extractor,
        IUpdateValidator validator,
        IPowershellClient powershell,
        IClock clock,
        IApplicationManager applicationManager,
        IAsyncHelper asyncHelper,
        IOptions<PathOptions> paths,
        ILogger<ApplicationUpdater> logger)
    {
        _config = config;
        _installDirectoryCleaner = installDirectoryCleaner;
        _deferredLogsWorker = deferredLogsWorker;
        _versionClient = versionClient;
        _clientInfoProvider = clientInfoProvider;
        _fileSystem = fileSystem;
        _extractor = extractor;
        _validator = validator;
        _powershell = powershell;
        _clock = clock;
        _applicationManager = applicationManager;
        _asyncHelper = asyncHelper;
        _paths = paths.Value;
        _logger = logger;
    }

    public void WatchUpdates()
    {
        // Fire-and-forget with no cancellation. A fault that escapes ExecuteAsync reaches the
        // helper's LogAndRestartOnFail continuation.
        ExecuteAsync(CancellationToken.None).ContinueWith(_asyncHelper.LogAndRestartOnFail);
    }

    private async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The updater script is given PathOptions.DeferredLogFilePath as its log file. This call
        // runs before any polling.
        await _deferredLogsWorker.ProceedLogs(stoppingToken);

        _installDirectoryCleaner.CleanInstallationFiles();

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var latestVersion = await _versionClient.GetLatestVersion(stoppingToken);
                // ShouldInstall changes the counter, so it must be called exactly once per poll.
                if (ShouldInstall(latestVersion))
                {
                    _logger.LogInformation("Found update with version {UpdateVersion}", latestVersion.Version);

                    // Raised on a thread-pool thread, so the loop does not wait for subscribers,
                    // and exceptions thrown by handlers are not observed here.
                    _ = Task.Run(() =>
                    {
                        UpdateStarted(this, EventArgs.Empty);
                    });

                    // Cleaned again right before the download, so a stale archive or script from a
                    // failed attempt cannot mix with the new one.
                    _installDirectoryCleaner.CleanInstallationFiles();
                    var updateFilePath = Path.Combine(_config.LocalAppDir, _config.UpdateFileName);
                    var updateExtractDir = GetUpdateExtractDir();
                    await DownloadUpdate(latestVersion, updateFilePath, stoppingToken);

                    _extractor.Extract(updateFilePath, updateExtractDir);
                    if (!_validator.TryValidateUpdate(updateExtractDir, out var invalidReason))
                    {
                        _logger.LogError("Update was invalid because of reason: '{Reason}'. Starting backoff wait", invalidReason);
                        // The counter is not reset here, so the next poll installs again if the
                        // version still differs. The continue skips the CheckUpdateInterval delay
                        // below, so this backoff replaces it.
                        await _clock.Delay(_config.InvalidUpdateBackoffWait);
                        continue;
                    }

                    _logger.LogInformation("Ready to update, launching script and requesting shutdown");
                    // The script is launched before Exit so that it is already running when the
                    // application shuts down. The break then ends the loop for good.
                    StartUpdate();
                    _applicationManager.Exit();
                    break;
                }
            }
            catch (Exception ex)
            {
                // Errors from the poll, download or extraction are logged here. The counter keeps
                // its value, so the next differing poll retries the install.
                _logger.LogWarning(ex, "Error while updating");
            }

            await _clock.Delay(_config.CheckUpdateInterval);
        }
    }

    /// <summary>
    /// Builds a sibling of the install directory with "_new" appended, so C:\Apps\Printer gives
    /// C:\Apps\Printer_new. A root path has no parent, and this throws.
    /// </summary>
    private string GetUpdateExtractDir()
    {
        var dirname = Path.GetFileName(_config.InstallDirectory);
        var parentDir = Path.GetDirectoryName(_config.InstallDirectory) ?? throw new ArgumentException("Should have a parent directory", nameof(_config.InstallDirectory));
        return Path.Combine(parentDir, dirname + "_new");
    }

    /// <summary>
    /// Copies the updater script out of the install directory into LocalAppDir and runs that copy,
    /// so the running script lies outside the directory being replaced.
    /// </summary>
    private void StartUpdate()
    {
        var currentUpdaterFile = Path.Combine(_config.InstallDirectory, _config.UpdaterScriptFileName);
        var newUpdaterFilePath = Path.Combine(_config.LocalAppDir, _config.UpdaterScriptFileName);
        _fileSystem.Copy(currentUpdaterFile, newUpdaterFilePath, overwrite: true);

        _powershell.Launch(newUpdaterFilePath,
        [
            $"-ExecutableName \"{_config.ExecutableName}\"",
            $"-InstallDirectory \"{_config.InstallDirectory}\"",
            $"-LogFile \"{_paths.DeferredLogFilePath}\""
        ]);
    }

    /// <summary>
    /// Uses string inequality, so any differing version counts, including an older one. Example
    /// with RequiredUpdateConfirmsCount 3 while running 1.0: polls returning 2.0, 2.0, 2.0 give
    /// counts 1, 2, 3, and the install starts on the third. A 1.0 response in between resets the
    /// count to 0.
    /// </summary>
    private bool ShouldInstall(DownloadableAppVersion latestVersion)
    {
        var currentVersion = GetCurrentVersion();

        if (currentVersion != latestVersion.Version)
        {
            _updateRequiredConfirmsCounter++;
        }
        else
        {
            _updateRequiredConfirmsCounter = 0;
        }

        return _updateRequiredConfirmsCounter >= _config.RequiredUpdateConfirmsCount;
    }

    /// <summary>
    /// A missing version throws, which fails that poll and is caught by the loop.
    /// </summary>
    private string GetCurrentVersion()
        => _clientInfoProvider.AppVersion ?? throw new NullReferenceException("Application version is empty");

    /// <summary>
    /// The response stream is disposed after it has been written to the destination file.
    /// </summary>
    private async Task DownloadUpdate(DownloadableAppVersion version, string destinationPath, CancellationToken ct)
    {
        using var stream = await version.Download(ct);
        await _fileSystem.WriteTo(destinationPath, stream, ct);
    }
}
