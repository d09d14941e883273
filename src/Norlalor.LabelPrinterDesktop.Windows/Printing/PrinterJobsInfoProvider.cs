/*
 * Opens the local print server to list queued jobs, either for one named printer or for every
 * queue the server returns. It hands back a PrintJobsCollection that takes ownership of the server
 * and queues, so the caller must dispose it. Jobs are copied into arrays up front, but wrapping
 * each one in PrintJob stays lazy.
 */
using System.Linq;
using System.Printing;
using Norlalor.LabelPrinterDesktop.Core.Printing;

namespace Norlalor.LabelPrinterDesktop.Windows.Printing;

public class PrinterJobsInfoProvider : IPrinterJobsInfoProvider
{
    public PrintJobsCollection GetPrintJobInfoCollection(string printerName)
    {
        var printServer = new PrintServer();
        try
        {
            var printQueue = new PrintQueue(printServer, printerName, PrintSystemDesiredAccess.UsePrinter);

            // ToArray reads the job list now, so later enumeration sees this snapshot rather than
            // the live queue.
            var printerJobs = printQueue.GetPrintJobInfoCollection().ToArray();
            return new PrintJobsCollection(printerJobs.Select(job => new PrintJob(job)), printServer, [printQueue]);
        }
        catch
        {
            // A printer that cannot be opened leaves no collection to own the print server.
            printServer.Dispose();
            throw;
        }
    }

    public PrintJobsCollection GetAllPrintersJobInfoCollection()
    {
        var printServer = new PrintServer();
        var printQueues = printServer.GetPrintQueues().ToArray();

        var printerJobs = printQueues
            .SelectMany(pq =>
            {
                // Refresh updates each queue's cached properties before its jobs are read.
                pq.Refresh();

                return pq.GetPrintJobInfoCollection();
            })
            .ToArray();

        return new PrintJobsCollection(printerJobs.Select(job => new PrintJob(job)), printServer, printQueues);
    }
}
