/*
 * Exposes a print job's status, submit time and name, with cancellation.
 */
namespace Norlalor.LabelPrinterDesktop.Core.Printing;

public interface IPrintJob
{
    bool IsPrinted { get; }
    bool IsDeleting { get; }
    DateTime TimeJobSubmitted { get; }
    string Name { get; }

    void Cancel();
}
