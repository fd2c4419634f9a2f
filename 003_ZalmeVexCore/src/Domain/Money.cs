/*
 * Holds an amount of money as a signed count of hundredths, so addition, subtraction and
 * comparison are exact integer operations. Decimals and invariant text are converted in by
 * rounding to the nearest hundredth, halves away from zero, and converted out with two decimals.
 */
using System.Globalization;

namespace ZalmeVex.Core.Domain;

public readonly record struct Money(long Minor) : IComparable<Money>
{
    public static readonly Money Zero = new(0);

    /// <summary>
    /// Example: 1.005 becomes 100.5 and rounds to 101 minor units, and -1.005 becomes -101. An
    /// amount outside the long range throws OverflowException on the cast.
    /// </summary>
    public static Money FromDecimal(decimal amount) => new((long)Math.Round(amount * 100m, MidpointRounding.AwayFromZero));

    /// <summary>Число в инвариантной записи (с точкой); в текстах на экране и в чеке — см. <see cref="MoneyText"/>.</summary>
    public static Money Parse(string text) => FromDecimal(decimal.Parse(text, NumberStyles.Number, CultureInfo.InvariantCulture));

    /// <summary><see cref="Parse"/> без исключения.</summary>
    public static bool TryParse(string text, out Money value)
    {
        value = Zero;
        // Blank input fails early, and value stays Zero on every failure.
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount))
        {
            return false;
        }

        value = FromDecimal(amount);
        return true;
    }

    public static Money operator +(Money a, Money b) => new(a.Minor + b.Minor);
    public static Money operator -(Money a, Money b) => new(a.Minor - b.Minor);
    public static Money operator -(Money a) => new(-a.Minor);
    public static bool operator >(Money a, Money b) => a.Minor > b.Minor;
    public static bool operator <(Money a, Money b) => a.Minor < b.Minor;
    public static bool operator >=(Money a, Money b) => a.Minor >= b.Minor;
    public static bool operator <=(Money a, Money b) => a.Minor <= b.Minor;

    public int CompareTo(Money other) => Minor.CompareTo(other.Minor);

    public decimal Amount => Minor / 100m;
    public bool IsZero => Minor == 0;
    public bool IsNegative => Minor < 0;

    /// <summary>
    /// Always two decimals with a dot: -5 minor units gives "-0.05".
    /// </summary>
    public string ToWire() => Amount.ToString("0.00", CultureInfo.InvariantCulture);
    public override string ToString() => ToWire();
}
