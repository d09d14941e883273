/*
 * Carries the printer settings the view wants a test label printed with.
 */
using System;

namespace Norlalor.LabelPrinterDesktop.Core.Settings;

public class TestLabelRequestedEventArgs : EventArgs
{
    public TestLabelRequestedEventArgs(PrinterSettings printerSettings)
    {
        PrinterSettings = printerSettings;
    }

    public PrinterSettings PrinterSettings { get; }
}
