/*
 * Wires the services and the UI together. Activate initializes the stores, starts background
 * services and opens the settings UI and the tray icon. Requests arriving later either reopen
 * settings or exit through the application manager. The settings and tray icon are held as
 * disposable handles, so at most one of each exists at a time. Dispose stops background work
 * before closing the handles and detaching the handlers.
 */
using Norlalor.LabelPrinterDesktop.Core.Common;
using Norlalor.LabelPrinterDesktop.Core.Labels;
using Norlalor.LabelPrinterDesktop.Core.Printing;
using Norlalor.LabelPrinterDesktop.Core.Rendering;
using Norlalor.LabelPrinterDesktop.Core.Server.Auth;
using Norlalor.LabelPrinterDesktop.Core.Server.Heartbeat;
using Norlalor.LabelPrinterDesktop.Core.Server.LabelFetching;
using Norlalor.LabelPrinterDesktop.Core.Settings;
using Norlalor.LabelPrinterDesktop.Core.Update;
using Microsoft.Extensions.Logging;

namespace Norlalor.LabelPrinterDesktop.Core.UI;

public sealed class RootInteractor : IDisposable
{
    private readonly ILogger<RootInteractor> _logger;
    private readonly ICefSharpHtmlRenderer _cefSharpHtmlRenderer;
    private readonly ISettingsStore _settingsStore;
    private readonly ILabelProcessor _labelProcessor;
    private readonly IAuthTokenStore _authTokenStore;
    private readonly LabelFetcher _labelFetcher;
    private readonly HeartbeatService _heartbeatService;
    private readonly IApplicationUpdater _applicationUpdater;
    private readonly IAsyncHelper _asyncHelper;
    private readonly IPrintQueueManager _printQueueManager;

    private readonly IApplicationManager _applicationManager;
    private readonly RootChannel _rootChannel;
    private readonly IRootSettingsActivator _settingsActivator;
    private readonly IRootTrayIconActivator _trayIconActivator;
    /// <summary>
    /// Handle for the open settings UI; null means none is open, which ActivateSettings checks
    /// before creating one.
    /// </summary>
    private IDisposable? _settings;

    private IDisposable? _trayIcon;

    public RootInteractor(
        ILogger<RootInteractor> logger,
        ICefSharpHtmlRenderer cefSharpHtmlRenderer,
        ISettingsStore settingsStore,
        ILabelProcessor labelProcessor,
        IAuthTokenStore authTokenStore,
        LabelFetcher labelFetcher,
        HeartbeatService heartbeatService,
        IApplicationUpdater applicationUpdater,
        IPrintQueueManager printQueueManager,
        IApplicationManager applicationManager,
        IAsyncHelper asyncHelper,
        RootChannel rootChannel,
        IRootSettingsActivator settingsActivator,
        IRootTrayIconActivator trayIconActivator)
    {
        _logger = logger;
        _cefSharpHtmlRenderer = cefSharpHtmlRenderer;
        _settingsStore = settingsStore;
        _labelProcessor = labelProcessor;
        _authTokenStore = authTokenStore;
        _labelFetcher = labelFetcher;
        _heartbeatService = heartbeatService;
        _applicationUpdater = applicationUpdater;
        _printQueueManager = printQueueManager;
        _applicationManager = applicationManager;
        _asyncHelper = asyncHelper;
        _rootChannel = rootChannel;
        _settingsActivator = settingsActivator;
        _trayIconActivator = trayIconActivator;

        // Each handler serves two events: session end and a channel exit request both exit, and
        // activation requests from either source open settings.
        _applicationManager.SessionEndRequested += HandleExitApplicationRequested;
        _applicationManager.ActivationRequested += HandleSettingsActivationRequested;
        _rootChannel.OpenSettingsRequested += HandleSettingsActivationRequested;
        _rootChannel.ExitApplicationRequested += HandleExitApplicationRequested;
    }

    public void Dispose()
    {
        // Blocks on GetResult, so Dispose returns only after the processor and then the fetcher
        // have stopped, in that order.
        _labelProcessor.Stop(CancellationToken.None).GetAwaiter().GetResult();
        _labelFetcher.Stop(CancellationToken.None).GetAwaiter().GetResult();
        _heartbeatService.Dispose();

        DeactivateSettings();
        DeactivateTrayIcon();

        _applicationManager.SessionEndRequested -= HandleExitApplicationRequested;
        _applicationManager.ActivationRequested -= HandleSettingsActivationRequested;
        _rootChannel.OpenSettingsRequested -= HandleSettingsActivationRequested;
        _rootChannel.ExitApplicationRequested -= HandleExitApplicationRequested;
    }

    public void Activate()
    {
        _settingsStore.Initialize();
        _authTokenStore.Initialize();
        _printQueueManager.Start();
        _applicationUpdater.WatchUpdates(); // order: after _printQueueManager
        _cefSharpHtmlRenderer.Initialize();
        _applicationManager.WatchActivationRequests();
        _applicationManager.PreventAutomaticSleep();
        // The fetcher start runs inside a lambda handed to _asyncHelper; Activate does not await
        // it before starting the heartbeat.
        _asyncHelper.RunOrRestartApp(
            async () => await _labelFetcher.Start(CancellationToken.None) // Order: after _printQueueManager
        );
        _heartbeatService.Start();

        // Settings open at startup as well as on request; the null guard in ActivateSettings
        // prevents a duplicate.
        ActivateSettings();
        ActivateTrayIcon();
    }

    private void HandleSettingsActivationRequested(object? sender, EventArgs e)
    {
        ActivateSettings();
    }

    /// <summary>
    /// Only logs and asks the application manager to exit; this instance is not disposed here.
    /// </summary>
    private void HandleExitApplicationRequested(object? sender, EventArgs e)
    {
        _logger.LogInformation("Application exited");
        _applicationManager.Exit();
    }

    /// <summary>
    /// DeactivateSettings is passed as the close callback, so the settings UI can clear _settings
    /// when it closes. A first request creates the UI, and a second request while it is open does
    /// nothing. Once the callback has run, the next request creates a new one.
    /// </summary>
    private void ActivateSettings()
    {
        if (_settings == null)
        {
            _settings = _settingsActivator.Activate(DeactivateSettings);
        }
    }

    private void ActivateTrayIcon()
    {
        if (_trayIcon == null)
        {
            _trayIcon = _trayIconActivator.Activate();
        }
    }

    /// <summary>
    /// Clearing the field after disposal lets a later ActivateSettings create a fresh handle; a
    /// repeated call finds null and does nothing.
    /// </summary>
    private void DeactivateSettings()
    {
        _settings?.Dispose();
        _settings = null;
    }

    private void DeactivateTrayIcon()
    {
        _trayIcon?.Dispose();
        _trayIcon = null;
    }
}
