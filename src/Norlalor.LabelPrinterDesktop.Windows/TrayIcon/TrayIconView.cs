using Norlalor.LabelPrinterDesktop.Core.TrayIcon;

namespace Norlalor.LabelPrinterDesktop.Windows.TrayIcon;

/// <summary>
/// The notification area icon; its context menu asks to open the settings window or to exit.
/// </summary>
public sealed class TrayIconView : ITrayIconView, IDisposable
{
    private readonly ContextMenuStrip _menu;
    private readonly NotifyIcon _notifyIcon;
    private bool _disposed;

    public event EventHandler ExitApplicationRequested = delegate { };

    public event EventHandler OpenSettingsRequested = delegate { };

    public TrayIconView()
    {
        _menu = new ContextMenuStrip();
        _menu.Items.Add("Settings", null, (_, _) => OpenSettingsRequested(this, EventArgs.Empty));
        _menu.Items.Add("Exit", null, (_, _) => ExitApplicationRequested(this, EventArgs.Empty));

        _notifyIcon = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            Text = "Label printer",
            ContextMenuStrip = _menu,
            Visible = true,
        };
    }

    /// <summary>
    /// Called by the activator and again by its scope; only the first call acts.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Hidden first, so the icon does not linger in the tray.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        _menu.Dispose();
    }
}
