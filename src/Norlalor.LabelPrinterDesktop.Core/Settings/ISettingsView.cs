/*
 * Describes the settings window: it is given connected printer names and printer settings, can
 * show a printer-refresh error, and raises test-label, logout, printer-change, shown and activated
 * events.
 */
using System;
using System.Collections.Generic;

namespace Norlalor.LabelPrinterDesktop.Core.Settings
{
    public interface ISettingsView
    {
        void SetConnectedPrinters(IEnumerable<string> printerNames);
        void SetPrinters(PrinterSettings[] printers);
        void DisplayPrinterRefreshError();

        event EventHandler<TestLabelRequestedEventArgs> TestLabelRequested;
        event EventHandler LogoutRequested;
        event EventHandler<PrinterChangedEventArgs> PrinterChanged;
        event EventHandler Shown;
        event EventHandler Activated;
    }
}
