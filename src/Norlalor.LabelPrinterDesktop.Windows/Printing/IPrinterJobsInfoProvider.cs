namespace Norlalor.LabelPrinterDesktop.Windows.Printing;

/// <summary>
/// Reads the jobs of the printer queues. Each result owns what it read from and must be disposed.
/// </summary>
public interface IPrinterJobsInfoProvider
{
    PrintJobsCollection GetPrintJobInfoCollection(string printerName);

    PrintJobsCollection GetAllPrintersJobInfoCollection();
}
