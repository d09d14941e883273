/*
 * Generic Min and Max for IComparable<T> values; on a tie both return the first argument, so
 * Min(3, 3) yields val1.
 */
namespace Norlalor.LabelPrinterDesktop.Core.Common;

public static class Comparable
{
    public static T Min<T>(T val1, T val2)
        where T : IComparable<T>
    {
        if (val1.CompareTo(val2) > 0)
            return val2;
        else
            return val1;
    }

    public static T Max<T>(T val1, T val2)
        where T : IComparable<T>
    {
        if (val1.CompareTo(val2) < 0)
            return val2;
        return val1;
    }
}
