/*
 * Describes a view fed printer settings and available printer names, raising events for printer
 * changes and test-label requests.
 */
using System;
using System.Collections.Generic;

namespace Norlalor.LabelPrinterDesktop.Core.Settings;

public interface IPrintersListView
{
    void SetPrinters(PrinterSettings[] printers);

    void SetAvailablePrinterNames(IEnumerable<string> printers);

    event EventHandler<PrinterChangedEventArgs> PrinterChanged;
    event EventHandler<TestLabelRequestedEventArgs> TestLabelRequested;
}
