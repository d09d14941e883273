/*
 * Builds a predicate returning the opposite of the given one for every input.
 */
namespace Norlalor.LabelPrinterDesktop.Core.Common;

public static class PredicateExtensions
{
    public static Func<T, bool> Not<T>(this Func<T, bool> inner) => x => !inner(x);
}
