/*
 * A print job: named content with label width and height in millimeters, printed a given number of
 * copies.
 */
using Norlalor.LabelPrinterDesktop.Core.Common;

namespace Norlalor.LabelPrinterDesktop.Core.Printing;

public record Document(string Name, Millimeters Width, Millimeters Height, byte[] Content, short Copies);
