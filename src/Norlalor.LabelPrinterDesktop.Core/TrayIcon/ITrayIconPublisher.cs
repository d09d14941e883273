/*
 * Declares the two tray-triggered commands: exit the application, open settings.
 */
namespace Norlalor.LabelPrinterDesktop.Core.TrayIcon;

public interface ITrayIconPublisher
{
    void ExitApplication();
    void OpenSettings();
}
