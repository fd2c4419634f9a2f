/*
 * Spells a Money amount out in Macedonian words for the whole denars and appends the cents as
 * digits over 100. Denars splits the minor units into denars and cents and picks the singular or
 * plural unit. Number splits the whole part into million, thousand and remainder groups and spells
 * each with Below1000. Join links each word list with "и" before its last item; for example,
 * 1_021_002 becomes "еден милион дваесет и една илјада и два".
 */
using ZalmeVex.Core.Domain;

namespace ZalmeVex.Core.Application;

/// <summary>Денари amount in words, e.g. “сто илјади денари и 30/100”.</summary>
public static class AmountInWords
{
    // Masculine counting numbers (денар is masculine).
    private static readonly string[] Ones =
        ["", "еден", "два", "три", "четири", "пет", "шест", "седум", "осум", "девет"];

    private static readonly string[] Teens =
    [
        "десет", "единаесет", "дванаесет", "тринаесет", "четиринаесет",
        "петнаесет", "шеснаесет", "седумнаесет", "осумнаесет", "деветнаесет",
    ];

    private static readonly string[] Tens =
        ["", "", "дваесет", "триесет", "четириесет", "педесет", "шеесет", "седумдесет", "осумдесет", "деведесет"];

    private static readonly string[] Hundreds =
        ["", "сто", "двесте", "триста", "четиристотини", "петстотини", "шестотини", "седумстотини", "осумстотини", "деветстотини"];

    public static string Denars(Money amount)
    {
        // The sign is taken separately from IsNegative, so the split works on the absolute value:
        // -10030 gives 100 denars and 30 cents.
        var abs = System.Math.Abs(amount.Minor);
        var denars = abs / 100;          // whole denars
        var cents = abs % 100;         // shown as digits, not spoken
        // Number(0) yields an empty string, so zero is spelled out here.
        var numberWords = denars == 0 ? "нула" : Number(denars);
        // Singular only when the count ends in 1 but not 11: 21 gives денар, 11 gives денари.
        var unit = denars % 10 == 1 && denars % 100 != 11 ? "денар" : "денари";
        var sign = amount.IsNegative ? "минус " : "";
        return sign + numberWords + " " + unit + " и " + cents.ToString("00") + "/100";
    }

    /// <summary>Whole-number part spoken in Macedonian: милион / илјада, last group masculine.</summary>
    public static string Number(long value)
    {
        var parts = new System.Collections.Generic.List<string>();
        var millions = value / 1_000_000;
        var thousands = (value / 1_000) % 1_000;
        var rest = value % 1_000;

        if (millions > 0)
        {
            parts.Add(millions == 1 ? "еден милион" : Join(Below1000(millions, false)) + (EndsInOne(millions) ? " милион" : " милиони"));
        }

        if (thousands > 0)
        {
            // Exactly one thousand is a bare "илјада", without a numeral.
            parts.Add(thousands == 1 ? "илјада" : Join(Below1000(thousands, true)) + (EndsInOne(thousands) ? " илјада" : " илјади"));
        }

        parts.AddRange(Below1000(rest, false));
        return Join(parts);
    }

    /// <summary>0–999 in words. One/two take feminine forms (една, две) before илјада.</summary>
    private static System.Collections.Generic.List<string> Below1000(long value, bool feminine)
    {
        var parts = new System.Collections.Generic.List<string>();
        var hundreds = value / 100;
        var tens = (value / 10) % 10;
        var ones = value % 10;

        if (hundreds > 0)
        {
            parts.Add(Hundreds[hundreds]);
        }

        // 10–19 come from Teens and end the group early: 317 gives триста седумнаесет.
        if (tens == 1)
        {
            parts.Add(Teens[ones]);
            return parts;
        }

        if (tens > 1)
        {
            parts.Add(Tens[tens]);
        }

        if (ones > 0)
        {
            // The feminine forms are used only in the thousands group, to agree with илјада.
            parts.Add(feminine && ones == 1 ? "една" : feminine && ones == 2 ? "две" : Ones[ones]);
        }

        return parts;
    }

    private static bool EndsInOne(long value) => value % 10 == 1 && value % 100 != 11;

    private static string Join(System.Collections.Generic.List<string> parts) =>
        parts.Count switch
        {
            0 => string.Empty,
            1 => parts[0],
            _ => string.Join(' ', parts.Take(parts.Count - 1)) + " и " + parts[^1],
        };
}
