using System.Globalization;
using System.Text;

namespace ZalmeVex.Core.Domain;

/// <summary>
/// Вид денежных сумм для глаза и разбор сумм, набранных человеком.
/// </summary>
public static class MoneyText
{
    /// <summary>
    /// Тысячи разделяются точкой, копейки — запятой. Знак — обычный минус.
    /// </summary>
    public static string Format(Money amount)
    {
        var minor = amount.Minor;
        var magnitude = minor < 0
            ? -(minor + 1) + 1 // абсолютное значение; long.MinValue верно читается после приведения к ulong
            : minor;
        // Example: -123456789 minor gives 1234567 and 89, formatted as "-1.234.567,89".
        var whole = (ulong)magnitude / 100;
        var cents = (ulong)magnitude % 100;
        var digits = whole.ToString(CultureInfo.InvariantCulture);

        var text = new StringBuilder(digits.Length + digits.Length / 3 + 4);
        if (minor < 0)
        {
            text.Append('-');
        }

        for (var i = 0; i < digits.Length; i++)
        {
            // A dot goes before each digit that starts a group of three, counted from the right.
            if (i > 0 && (digits.Length - i) % 3 == 0)
            {
                text.Append('.');
            }

            text.Append(digits[i]);
        }

        return text.Append(',').Append(cents.ToString("00", CultureInfo.InvariantCulture)).ToString();
    }

    public static string Format(decimal amount) => Format(Money.FromDecimal(amount));

    /// <summary>
    /// Достоинство купюры или монеты для надписи на кнопке: «10» и «0,50», без «,00».
    /// </summary>
    public static string Denomination(decimal value)
    {
        var text = Format(value);
        // Only an exact ",00" ending is trimmed, so "0,50" keeps its cents.
        return text.EndsWith(",00", StringComparison.Ordinal) ? text[..^3] : text;
    }

    /// <summary>
    /// Zero and negative amounts get no plus sign.
    /// </summary>
    public static string Signed(Money amount) => amount.Minor > 0 ? "+" + Format(amount) : Format(amount);
    public static string Signed(decimal amount) => Signed(Money.FromDecimal(amount));

    /// <summary>
    /// Разбор суммы, набранной человеком. Пробелы (и неразрывные) не учитываются.
    /// Запятая — десятичный разделитель. Точки, делящие целую часть на группы по три цифры,
    /// читаются как разделители тысяч: <c>1.000,50</c>, <c>1 000,50</c> и <c>1000,50</c> — одна сумма,
    /// а <c>1.000</c> — тысяча. Одна точка, не образующая таких групп, — десятичный разделитель.
    /// Возвращает десятичное число без округления до копеек.
    /// </summary>
    public static bool TryParse(string? text, out decimal value, bool allowNegative = false)
    {
        value = default;
        var trimmed = new StringBuilder();
        foreach (var c in text ?? string.Empty)
        {
            // Both the non-breaking space and the narrow no-break space are dropped along with
            // ordinary whitespace.
            if (!char.IsWhiteSpace(c) && c != '\u00A0' && c != '\u202F')
            {
                trimmed.Append(c);
            }
        }

        var digits = trimmed.ToString();
        var negative = false;
        // Both the ASCII hyphen and the Unicode minus sign are accepted as a sign.
        if (digits.StartsWith('-') || digits.StartsWith('−'))
        {
            if (!allowNegative)
            {
                return false;
            }

            negative = true;
            digits = digits[1..];
        }

        // Anything other than digits, comma and dot is refused, including a second sign after the
        // first.
        if (digits.Length == 0 || digits.Any(c => c is not ((>= '0' and <= '9') or ',' or '.')))
        {
            return false;
        }

        string? whole;
        string fraction;
        var comma = digits.IndexOf(',');
        if (comma >= 0)
        {
            if (digits.IndexOf(',', comma + 1) >= 0)
            {
                return false;
            }

            whole = digits[..comma];
            fraction = digits[(comma + 1)..];
            // When there is a comma, dots may appear only as thousands groups before it. "1.000,5"
            // is accepted, but "1,000.5" and "12.34,5" are refused.
            if (fraction.Contains('.') || !TryUngroup(whole, out whole))
            {
                return false;
            }
        }
        else if (!digits.Contains('.'))
        {
            whole = digits;
            fraction = string.Empty;
        }
        else if (TryUngroup(digits, out whole))
        {
            fraction = string.Empty;
        }
        else
        {
            // Reached only when the dots do not form valid groups. "12.5" reads as 12.5, while
            // "1.2.3" is refused.
            var dot = digits.IndexOf('.');
            if (digits.IndexOf('.', dot + 1) >= 0)
            {
                return false;
            }

            whole = digits[..dot];
            fraction = digits[(dot + 1)..];
        }

        // A lone "," or "." is refused, while ",5" reads as 0.5.
        if (whole.Length == 0 && fraction.Length == 0)
        {
            return false;
        }

        whole = whole.Length == 0 ? "0" : whole;
        var rest = fraction.Length == 0 ? whole : whole + "." + fraction;
        // An overlong digit string that overflows decimal yields false.
        if (!decimal.TryParse(rest, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var parsed))
        {
            return false;
        }

        value = negative ? -parsed : parsed;
        return true;
    }

    /// <summary>
    /// Разбор суммы в деньгах. Округляем до копейки: <c>1,005</c> читаем как <c>1,01</c>.
    /// Разбор без округления до копеек — см. <see cref="TryParse(string?, out decimal, bool)"/>.
    /// </summary>
    public static bool TryParse(string? text, out Money value, bool allowNegative = false)
    {
        var read = TryParse(text, out decimal decimals, allowNegative);
        value = read ? Money.FromDecimal(decimals) : Money.Zero;
        return read;
    }

    /// <summary>
    /// Убирает группировку точками в целой части: первая группа — от одной до трёх цифр
    /// без ведущего нуля, остальные — ровно по три цифры. Текст без точек возвращается как есть.
    /// </summary>
    private static bool TryUngroup(string? text, out string digits)
    {
        digits = text!;
        if (!text!.Contains('.'))
        {
            return true;
        }

        var groups = text.Split('.');
        // A leading zero is forbidden, so "0.500" reads as one half rather than five hundred.
        if (groups[0].Length is < 1 or > 3 || groups[0][0] == '0')
        {
            return false;
        }

        for (var i = 1; i < groups.Length; i++)
        {
            if (groups[i].Length != 3)
            {
                return false;
            }
        }

        digits = string.Concat(groups);
        return true;
    }
}
