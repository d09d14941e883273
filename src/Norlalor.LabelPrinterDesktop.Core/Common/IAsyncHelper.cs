/*
 * Declares running asynchronous work from a function, or watching an already started task.
 */
namespace Norlalor.LabelPrinterDesktop.Core.Common;

public interface IAsyncHelper
{
    Task RunOrRestartApp(Func<Task> func);
    void LogAndRestartOnFail(Task task);
}
