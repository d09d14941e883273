/*
 * Scales NextDouble into [min, max); with 1 and 3, a draw of 0.5 gives 2.
 */
namespace Norlalor.LabelPrinterDesktop.Core.Common;

public static class RandomExtensions
{
    public static double NextDoubleBetween(this Random random, double minInclusive, double maxExclusive) => random.NextDouble() * (maxExclusive - minInclusive) + minInclusive;
}
