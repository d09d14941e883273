/*
 * Builds document bytes from image bytes at a given millimeter size.
 */
using Norlalor.LabelPrinterDesktop.Core.Common;

namespace Norlalor.LabelPrinterDesktop.Core.Rendering;

public interface IDocumentRenderer
{
    byte[] RenderContent(byte[] image, Millimeters width, Millimeters height);
}
