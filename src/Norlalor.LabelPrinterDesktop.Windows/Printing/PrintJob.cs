/*
 * Wraps one System.Printing job record behind the core IPrintJob interface, exposing its status,
 * submit time and name and passing cancellation through.
 */
using System;
using System.Printing;
using Norlalor.LabelPrinterDesktop.Core.Printing;

namespace Norlalor.LabelPrinterDesktop.Windows.Printing;

public class PrintJob : IPrintJob
{
    private readonly PrintSystemJobInfo _printSystemJobInfo;

    public PrintJob(PrintSystemJobInfo printSystemJobInfo)
    {
        _printSystemJobInfo = printSystemJobInfo;
    }

    /// <summary>
    /// Each property reads the wrapped job info when called, and nothing here calls Refresh on it.
    /// </summary>
    public bool IsPrinted => _printSystemJobInfo.IsPrinted;

    public bool IsDeleting => _printSystemJobInfo.IsDeleting;

    public DateTime TimeJobSubmitted => _printSystemJobInfo.TimeJobSubmitted;

    public string? Name => _printSystemJobInfo.Name;

    public void Cancel()
    {
        _printSystemJobInfo.Cancel();
    }
}
