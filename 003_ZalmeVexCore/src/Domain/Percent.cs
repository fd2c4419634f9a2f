/*
 * Converts percentages between decimals, invariant text and integer hundredths. Only comparison is
 * defined; there are no arithmetic operators.
 */
using System.Globalization;

namespace ZalmeVex.Core.Domain;

/// <summary>
/// Процент скидки или накрутки в сотых долях: 200 — это 2,00%.
/// Знак задаёт направление: положительный — скидка, отрицательный — накрутка.
/// </summary>
public readonly record struct Percent(int Hundredths) : IComparable<Percent>
{
    public static readonly Percent Zero = new(0);

    /// <summary>
    /// Example: 2.345 becomes 234.5 and rounds to 235, which is 2.35%. Anything finer than a
    /// hundredth is lost, and a value outside the int range throws on the cast.
    /// </summary>
    public static Percent FromDecimal(decimal percent) => new((int)Math.Round(percent * 100m, MidpointRounding.AwayFromZero));

    public static Percent Parse(string text) => FromDecimal(decimal.Parse(text, NumberStyles.Number, CultureInfo.InvariantCulture));

    public int CompareTo(Percent other) => Hundredths.CompareTo(other.Hundredths);

    public decimal Value => Hundredths / 100m;
    public bool IsZero => Hundredths == 0;
    public bool IsSurcharge => Hundredths < 0;

    /// <summary>
    /// Two decimals with a dot: 235 gives "2.35".
    /// </summary>
    public string ToWire() => Value.ToString("0.00", CultureInfo.InvariantCulture);
    public override string ToString() => ToWire();
}
