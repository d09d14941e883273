/*
 * Turns null or empty strings into null and returns any other string unchanged.
 */
namespace Norlalor.LabelPrinterDesktop.Core.Common;

public static class StringExtensions
{
    public static string? OrNullWhenEmpty(this string input) => string.IsNullOrEmpty(input)
        ? null
        : input;
}
