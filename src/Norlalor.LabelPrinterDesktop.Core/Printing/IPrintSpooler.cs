/*
 * Lists connected printers and queues documents with a success callback.
 */
namespace Norlalor.LabelPrinterDesktop.Core.Printing;

public interface IPrintSpooler
{
    IReadOnlyCollection<string> GetConnectedPrinters();

    void AddToQueue(Document document, string printerName, Func<Task> onSuccess);
}
