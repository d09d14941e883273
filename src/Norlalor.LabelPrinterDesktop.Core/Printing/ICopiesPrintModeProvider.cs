/*
 * Answers whether copies are printed as separate pages.
 */
namespace Norlalor.LabelPrinterDesktop.Core.Printing;

public interface ICopiesPrintModeProvider
{
    bool ShouldPrintCopiesAsPages();
}
