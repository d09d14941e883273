/*
 * Declares starting queue management and tracking a named document with a success callback.
 */
namespace Norlalor.LabelPrinterDesktop.Core.Printing;

public interface IPrintQueueManager
{
    void Start();

    void ManageDocument(string documentName, Func<Task> onSuccess);
}
