/*
 * Wraps a whole number of millimeters with unit conversions and an ordering in which null sorts
 * below any value.
 */
namespace Norlalor.LabelPrinterDesktop.Core.Common;

public record Millimeters(int Value) : IComparable<Millimeters>
{
    /// <summary>
    /// Divides by 0.254 to get hundredths of an inch, rounded: 58 mm gives 228.35, so 228.
    /// </summary>
    public int ToCentiinches() => (int)Math.Round(Value / 0.254f);

    /// <summary>
    /// Scales linearly: 58 mm at 8 pixels per millimeter is 464 pixels.
    /// </summary>
    public int ToPixels(int pixelsPerMillimeter) => Value * pixelsPerMillimeter;

    public int CompareTo(Millimeters? other) => Compare(this, other);

    public static bool operator <(Millimeters left, Millimeters right) => Compare(left, right) < 0;

    public static bool operator >(Millimeters left, Millimeters right) => Compare(left, right) > 0;

    public static bool operator <=(Millimeters left, Millimeters right) => Compare(left, right) <= 0;

    public static bool operator >=(Millimeters left, Millimeters right) => Compare(left, right) >= 0;

    /// <summary>
    /// Two nulls compare equal.
    /// </summary>
    private static int Compare(Millimeters? left, Millimeters? right)
    {
        switch (left, right)
        {
            case (not null, not null):
                return left.Value.CompareTo(right.Value);

            case (not null, _):
                return 1;

            case (_, not null):
                return -1;

            default:
                return 0;
        }
    }
}
