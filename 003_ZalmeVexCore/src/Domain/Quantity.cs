/*
 * Holds a weight or count as signed thousandths, so addition, subtraction and comparison are exact
 * integer operations. Decimals and invariant text are converted by rounding to the nearest
 * thousandth, halves away from zero.
 */
using System.Globalization;

namespace ZalmeVex.Core.Domain;

/// <summary>Вес или количество в тысячных.</summary>
public readonly record struct Quantity(long Thousandths) : IComparable<Quantity>
{
    public static readonly Quantity Zero = new(0);
    public static readonly Quantity One = new(1000);

    /// <summary>
    /// Example: 0.1235 becomes 123.5 and rounds to 124, which is 0.124. A value outside the long
    /// range throws OverflowException on the cast.
    /// </summary>
    public static Quantity FromDecimal(decimal quantity) => new((long)Math.Round(quantity * 1000m, MidpointRounding.AwayFromZero));

    public static Quantity Parse(string text) => FromDecimal(decimal.Parse(text, NumberStyles.Number, CultureInfo.InvariantCulture));

    public static Quantity operator +(Quantity a, Quantity b) => new(a.Thousandths + b.Thousandths);
    public static Quantity operator -(Quantity a, Quantity b) => new(a.Thousandths - b.Thousandths);
    public static bool operator >(Quantity a, Quantity b) => a.Thousandths > b.Thousandths;
    public static bool operator <(Quantity a, Quantity b) => a.Thousandths < b.Thousandths;
    public static bool operator >=(Quantity a, Quantity b) => a.Thousandths >= b.Thousandths;
    public static bool operator <=(Quantity a, Quantity b) => a.Thousandths <= b.Thousandths;

    public int CompareTo(Quantity other) => Thousandths.CompareTo(other.Thousandths);

    public decimal Value => Thousandths / 1000m;
    public bool IsZero => Thousandths == 0;
    public bool IsNegative => Thousandths < 0;

    /// <summary>
    /// Three decimals with a dot: 1500 gives "1.500", and 1000 (One) gives "1.000".
    /// </summary>
    public string ToWire() => Value.ToString("0.000", CultureInfo.InvariantCulture);
    public override string ToString() => ToWire();
}
