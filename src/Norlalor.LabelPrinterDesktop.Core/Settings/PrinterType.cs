/*
 * One label type with its display name and label width and height.
 */
namespace Norlalor.LabelPrinterDesktop.Core.Settings;

public record PrinterType(int LabelType, string DisplayName, int LabelWidth, int LabelHeight);
