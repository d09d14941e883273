/*
 * Carries a printer settings record together with a selected printer name, both set in the
 * constructor and read-only afterwards.
 */
namespace Norlalor.LabelPrinterDesktop.Core.Settings;

public class PrinterChangedEventArgs : EventArgs
{
    public PrinterChangedEventArgs(PrinterSettings printerSettings, string selectedPrinterName)
    {
        PrinterSettings = printerSettings;
        SelectedPrinterName = selectedPrinterName;
    }

    public PrinterSettings PrinterSettings { get; }
    public string SelectedPrinterName { get; }
}
