/*
 * Produces the HTML for a label, cancellably.
 */
using Norlalor.LabelPrinterDesktop.Core.Labels;

namespace Norlalor.LabelPrinterDesktop.Core.Rendering;

public interface IHtmlTemplater
{
    Task<string> ToHtml(Label label, CancellationToken ct);
}
