/*
 * Relays the tray icon view's exit and open-settings events to the publisher. It subscribes in the
 * constructor and unsubscribes in Dispose. The handlers ignore the sender and the event args; each
 * event only triggers the matching publisher call.
 */
namespace Norlalor.LabelPrinterDesktop.Core.TrayIcon;

public class TrayIconInteractor : IDisposable
{
    private readonly ITrayIconView _trayIcon;
    private readonly ITrayIconPublisher _trayIconPublisher;

    public TrayIconInteractor(ITrayIconView trayIcon, ITrayIconPublisher trayIconPublisher)
    {
        _trayIcon = trayIcon;
        _trayIconPublisher = trayIconPublisher;

        _trayIcon.ExitApplicationRequested += HandleExitApplicationRequested;
        _trayIcon.OpenSettingsRequested += HandleOpenSettingsRequested;
    }

    /// <summary>
    /// Detaches both handlers. Until this runs, the view's events keep a reference to this
    /// instance.
    /// </summary>
    public void Dispose()
    {
        _trayIcon.ExitApplicationRequested -= HandleExitApplicationRequested;
        _trayIcon.OpenSettingsRequested -= HandleOpenSettingsRequested;
    }

    private void HandleExitApplicationRequested(object? sender, EventArgs e)
    {
        _trayIconPublisher.ExitApplication();
    }

    private void HandleOpenSettingsRequested(object? sender, EventArgs e)
    {
        _trayIconPublisher.OpenSettings();
    }
}
