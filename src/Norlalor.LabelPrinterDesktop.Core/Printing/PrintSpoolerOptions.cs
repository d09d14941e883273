/*
 * Timing settings with defaults of a 120-second document lifetime, 20-second clearing interval and
 * 3-second status checks.
 */
namespace Norlalor.LabelPrinterDesktop.Core.Printing;

public class PrintSpoolerOptions {
    public TimeSpan DocumentTtl { get; set; } = TimeSpan.FromSeconds(120);
    public TimeSpan ClearDocumentsInterval { get; set; } = TimeSpan.FromSeconds(20);
    public TimeSpan CheckDocumentStatusInterval { get; set; } = TimeSpan.FromSeconds(3);
}
