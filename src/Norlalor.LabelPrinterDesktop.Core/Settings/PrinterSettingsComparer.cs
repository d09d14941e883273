/*
 * Orders printer settings by ascending label type. A null value sorts before any non-null value,
 * and two nulls or the same instance compare equal.
 */
using System.Collections.Frozen;

namespace Norlalor.LabelPrinterDesktop.Core.Settings;

public class PrinterSettingsComparer : IComparer<PrinterSettings>
{
    public int Compare(PrinterSettings? x, PrinterSettings? y)
    {
        if (ReferenceEquals(x, y))
        {
            return 0;
        }

        if (y is null)
        {
            return 1;
        }

        if (x is null)
        {
            return -1;
        }

        return x.LabelType.CompareTo(y.LabelType);
    }
}
