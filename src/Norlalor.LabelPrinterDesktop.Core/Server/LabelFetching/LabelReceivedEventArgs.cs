/*
 * Carries a received label together with the printer settings chosen for its type, from the hub
 * client to the fetcher for printing.
 */
using System;
using Norlalor.LabelPrinterDesktop.Core.Labels;
using Norlalor.LabelPrinterDesktop.Core.Settings;

namespace Norlalor.LabelPrinterDesktop.Core.Server.LabelFetching;

public class LabelReceivedEventArgs : EventArgs
{
    public Label Label { get; }
    public PrinterSettings PrinterSettings { get; }
    
    public LabelReceivedEventArgs(Label label, PrinterSettings printerSettings)
    {
        Label = label;
        PrinterSettings = printerSettings;
    }
}
