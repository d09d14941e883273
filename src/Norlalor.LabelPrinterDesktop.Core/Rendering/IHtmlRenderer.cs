/*
 * Renders HTML to bytes at a millimeter width and height, cancellably.
 */
using Norlalor.LabelPrinterDesktop.Core.Common;

namespace Norlalor.LabelPrinterDesktop.Core.Rendering;

public interface IHtmlRenderer
{
    Task<byte[]> Render(string html, Millimeters width, Millimeters height, CancellationToken ct);
}
