/*
 * Positional record; PrintSettings replaces instances through with-expressions rather than
 * changing them.
 */
namespace Norlalor.LabelPrinterDesktop.Core.Settings;

public record PrinterSettings(int LabelType, string DisplayName, string PrinterName, int LabelWidth, int LabelHeight);
