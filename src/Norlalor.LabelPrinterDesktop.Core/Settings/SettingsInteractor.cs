/*
 * Connects the settings window to the stores and services behind it. When activated, it lists the
 * printers connected to the machine and shows the stored printer settings. It then waits for
 * printer types from the server and merges, saves and re-shows them. It also handles printer
 * selection, test labels and logout. It opens an auth form when no server is selected, the user is
 * not authorized, or the token is removed. It shows a notification when an update starts.
 */
using Norlalor.LabelPrinterDesktop.Core.Auth;
using Norlalor.LabelPrinterDesktop.Core.Labels;
using Norlalor.LabelPrinterDesktop.Core.Logging;
using Norlalor.LabelPrinterDesktop.Core.Printing;
using Norlalor.LabelPrinterDesktop.Core.Server;
using Norlalor.LabelPrinterDesktop.Core.Update;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Norlalor.LabelPrinterDesktop.Core.Settings;

public sealed class SettingsInteractor : IDisposable
{
    /// <summary>
    /// Pixels subtracted from each test label dimension after converting millimetres.
    /// </summary>
    private const int TestLabelPadding = 20;

    private readonly ILabelProcessor _labelProcessor;
    private readonly IPrintSpooler _printSpooler;
    private readonly ISettingsStore _store;
    private readonly ISettingsView _view;
    private readonly IAuthManager _authManager;
    private readonly ServerEndpointsManager _serverEndpoints;
    private readonly PrinterTypesFetcher _printerTypesFetcher;
    private readonly IClientInfoProvider _clientInfoProvider;
    private readonly ILogger<SettingsInteractor> _logger;
    private readonly ISettingsAuthActivator _settingsAuthActivator;
    private readonly ISettingsUpdateNotificationActivator _updateNotificationActivator;
    private readonly IApplicationUpdater _updater;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Holds the open auth form, if any; at most one is kept at a time.
    /// </summary>
    private IDisposable? _authForm;
    /// <summary>
    /// Holds the update notification once shown; it is released only in Dispose.
    /// </summary>
    private IDisposable? _updateNotification;

    public SettingsInteractor(
        ILabelProcessor labelProcessor,
        IPrintSpooler printSpooler,
        ISettingsStore store,
        ISettingsView view,
        IAuthManager authManager,
        ServerEndpointsManager serverEndpoints,
        PrinterTypesFetcher printerTypesFetcher,
        ILogger<SettingsInteractor> logger,
        ISettingsAuthActivator settingsAuthActivator,
        ISettingsUpdateNotificationActivator updateNotificationActivator,
        IApplicationUpdater updater,
        IClientInfoProvider clientInfoProvider,
        IServiceProvider serviceProvider)
    {
        _labelProcessor = labelProcessor;
        _printSpooler = printSpooler;
        _store = store;
        _view = view;
        _authManager = authManager;
        _serverEndpoints = serverEndpoints;
        _printerTypesFetcher = printerTypesFetcher;
        _logger = logger;
        _settingsAuthActivator = settingsAuthActivator;
        _updateNotificationActivator = updateNotificationActivator;
        _updater = updater;
        _clientInfoProvider = clientInfoProvider;
        _serviceProvider = serviceProvider;

        _view.TestLabelRequested += HandleTestLabelRequested;
        _view.LogoutRequested += HandleLogoutRequested;
        _view.Shown += HandleSettingsShown;
        _view.PrinterChanged += HandlePrinterChanged;
        _view.Activated += HandleSettingsActivated;
        _authManager.AuthTokenRemoved += HandleAuthTokenRemoved;
        _updater.UpdateStarted += HandleUpdateStarted;
    }

    /// <summary>
    /// Detaches every handler attached in the constructor and closes any open auth form or update
    /// notification.
    /// </summary>
    public void Dispose()
    {
        _view.TestLabelRequested -= HandleTestLabelRequested;
        _view.LogoutRequested -= HandleLogoutRequested;
        _view.Shown -= HandleSettingsShown;
        _view.PrinterChanged -= HandlePrinterChanged;
        _view.Activated -= HandleSettingsActivated;
        _authManager.AuthTokenRemoved -= HandleAuthTokenRemoved;
        _updater.UpdateStarted -= HandleUpdateStarted;
        DeactivateAuthForm();
        DeactivateUpdateNotification();
    }

    /// <summary>
    /// LoadPrinters is not awaited, so this returns while the printer types are still being
    /// fetched.
    /// </summary>
    public void Activate()
    {
        RefreshConnectedPrinters();
        LoadPrinters();
    }

    private void HandleSettingsActivated(object? sender, EventArgs e)
    {
        RefreshConnectedPrinters();
    }

    /// <summary>
    /// Catches every failure here and reports it through the view instead of throwing.
    /// </summary>
    private void RefreshConnectedPrinters()
    {
        try
        {
            // Sorts names with the default string comparer and puts an empty entry first; for
            // example, connected "B" and "A" become "", "A", "B".
            var printers = _printSpooler.GetConnectedPrinters()
                .OrderBy(x => x)
                .Prepend(string.Empty);
            _view.SetConnectedPrinters(printers);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error while trying to refresh printers");
            _view.DisplayPrinterRefreshError();
        }
    }

    /// <summary>
    /// Shows the stored printers at once, then waits with no cancellation. The fetcher retries
    /// until it succeeds, so the update arrives whenever a server and a valid token become
    /// available.
    /// </summary>
    private async Task LoadPrinters()
    {
        // With no stored settings, an empty PrintSettings is used.
        var printSettings = _store.PrintSettings.Get() ?? new PrintSettings();

        _view.SetPrinters(printSettings.GetPrinters());

        try
        {
            var printerTypes = await _printerTypesFetcher.WaitForPrinterTypes(CancellationToken.None);

            // Merges the fetched types into the stored settings and saves them before refreshing
            // the view with the merged list.
            printSettings.SetPrinterTypes(printerTypes);
            _store.PrintSettings.Set(printSettings);
            _view.SetPrinters(printSettings.GetPrinters());
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error while loading printer types");
        }
    }

    /// <summary>
    /// Reloads the settings from the store, so the change applies to the latest stored state rather
    /// than to what the view holds.
    /// </summary>
    private void HandlePrinterChanged(object? _, PrinterChangedEventArgs e)
    {
        var printSettings = _store.PrintSettings.Get() ?? new PrintSettings();
        var printerSettings = printSettings.GetPrinter(e.PrinterSettings.LabelType);

        if (printerSettings is null)
        {
            _logger.LogError("Attempt to setup unknown PrintSettings with LabelType {LabelType}", e.PrinterSettings.LabelType);
            // Throws back to whatever raised PrinterChanged after logging; nothing is saved in
            // this case.
            throw new Exception($"Attempt to setup unknown PrintSettings with LabelType {e.PrinterSettings.LabelType}");
        }

        printSettings.SetPrinterName(printerSettings, e.SelectedPrinterName);
        _store.PrintSettings.Set(printSettings);
    }

    private void HandleTestLabelRequested(object? sender, TestLabelRequestedEventArgs e)
    {
        // Both dimensions go through the same conversion, so each loses the same padding.
        var labelWidth = LabelSizeToPixels(e.PrinterSettings.LabelWidth);
        var labelHeight = LabelSizeToPixels(e.PrinterSettings.LabelHeight);

        var testLabel = LabelFactory.CreateTestLabel(labelWidth, labelHeight, DateTime.Now, _clientInfoProvider.AppVersion);

        using var _ = _logger.CreateScope(testLabel, e.PrinterSettings);

        // The completion callback does nothing; the label is handed to the label processor with
        // the view's printer settings.
        _labelProcessor.HandleLabel(testLabel, e.PrinterSettings, _ => Task.CompletedTask, CancellationToken.None);
    }

    /// <summary>
    /// Millimetres times DefaultPixelsPerMillimeter, minus 20; at k pixels per millimetre, a 50 mm
    /// side gives 50k − 20 pixels.
    /// </summary>
    private static int LabelSizeToPixels(int size) => (size * Constants.Rendering.DefaultPixelsPerMillimeter) - TestLabelPadding;

    private void HandleSettingsShown(object? _, EventArgs e)
    {
        // The auth form opens if either no server is selected yet or there is no authorization.
        var shouldActivateAuth = _serverEndpoints.NeedToSelectServer() || !_authManager.IsAuthorized();

        if (shouldActivateAuth)
        {
            ActivateAuthForm();
        }
    }

    private void HandleLogoutRequested(object? _, EventArgs e)
    {
        _authManager.Logout();
        // Rebuilds the logging configuration from the service provider after the user logs out.
        LoggerConfiguration.Initialize(_serviceProvider);
    }

    private void HandleAuthTokenRemoved(object? _, EventArgs e)
    {
        ActivateAuthForm();
    }

    private void ActivateAuthForm()
    {
        // The ??= prevents a second form while one is open. DeactivateAuthForm is passed as the
        // close callback, so the field is cleared when the form goes away.
        _authForm ??= _settingsAuthActivator.Activate(DeactivateAuthForm);
    }

    private void DeactivateAuthForm()
    {
        _authForm?.Dispose();
        // Clearing the field lets the next request open a new form.
        _authForm = null;
    }

    private void HandleUpdateStarted(object? _, EventArgs e)
    {
        ActivateUpdateNotification();
    }

    private void ActivateUpdateNotification()
    {
        _updateNotification ??= _updateNotificationActivator.Activate();
    }

    private void DeactivateUpdateNotification()
    {
        _updateNotification?.Dispose();
        _updateNotification = null;
    }
}
