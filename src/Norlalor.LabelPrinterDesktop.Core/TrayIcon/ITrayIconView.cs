/*
 * Describes a tray icon view raising exit and open-settings requests.
 */
using System;

namespace Norlalor.LabelPrinterDesktop.Core.TrayIcon;

public interface ITrayIconView
{
    event EventHandler ExitApplicationRequested;
    event EventHandler OpenSettingsRequested;
}
