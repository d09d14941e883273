/*
 * Turns tray icon requests into events for the application root. The handlers start as empty
 * delegates, so raising an event with no subscribers does nothing.
 */
using Norlalor.LabelPrinterDesktop.Core.TrayIcon;

namespace Norlalor.LabelPrinterDesktop.Core.UI;

public class RootChannel : ITrayIconPublisher
{
    public event EventHandler OpenSettingsRequested = (_, _) => { };
    public event EventHandler ExitApplicationRequested = (_, _) => { };

    public void ExitApplication() => ExitApplicationRequested(this, EventArgs.Empty);
    public void OpenSettings() => OpenSettingsRequested(this, EventArgs.Empty);
}
