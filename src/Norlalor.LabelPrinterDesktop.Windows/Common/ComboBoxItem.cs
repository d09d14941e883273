/*
 * Pairs a display string with a typed value for one combo box entry.
 */
namespace Norlalor.LabelPrinterDesktop.Windows.Common;

public record ComboBoxItem<T>(string Display, T Value);
