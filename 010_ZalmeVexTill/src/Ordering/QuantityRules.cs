using System.Globalization;

namespace ZalmeVex.Till;

/// <summary>How the quantity dialog shows and reads a quantity (up to three decimals, a comma as the mark).</summary>
public static class QuantityRules
{
    /// <summary>The largest quantity one line takes.</summary>
    public const decimal Largest = 99999m;

    /// <summary>"1,5" for 1.5, "2" for 2.</summary>
    public static string Format(decimal quantity) =>
        quantity.ToString("0.###", CultureInfo.InvariantCulture).Replace('.', ',');

    /// <summary>
    /// Reads the typed quantity. Setting a quantity may set zero (the line goes); adding needs
    /// more than zero. The reason of a refusal comes back in <paramref name="problem"/>.
    /// </summary>
    public static bool TryRead(string typed, bool setting, out decimal value, out string problem)
    {
        problem = string.Empty;
        var text = (typed ?? string.Empty).Trim().Replace(',', '.');
        if (!decimal.TryParse(text.Length == 0 ? "0" : text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value))
        {
            problem = "Внесете количина.";
            return false;
        }
        if (value == 0 && !setting)
        {
            problem = "Количината мора да е поголема од нула.";
            return false;
        }
        if (decimal.Round(value, 3) != value)
        {
            problem = "Најмногу три децимали.";
            return false;
        }
        if (value > Largest)
        {
            problem = $"Количината не може да е поголема од {Format(Largest)}.";
            return false;
        }
        return true;
    }
}
