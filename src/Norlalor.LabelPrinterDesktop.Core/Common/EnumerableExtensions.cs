/*
 * Splits a sequence in one pass into items matching a predicate and the rest, each array keeping
 * source order; an empty source gives two empty arrays.
 */
namespace Norlalor.LabelPrinterDesktop.Core.Common;

public static class EnumerableExtensions
{
    public static (T[] FilteredIn, T[] FilteredOut) Split<T>(this IEnumerable<T> source, Predicate<T> predicate)
    {
        var filteredIn = new List<T>();
        var filteredOut = new List<T>();
        foreach (var item in source)
        {
            if (predicate(item))
            {
                filteredIn.Add(item);
            }
            else
            {
                filteredOut.Add(item);
            }
        }

        return (filteredIn.ToArray(), filteredOut.ToArray());
    }
}
