using System.Text;
using ZalmeVex.Devices.Accent;

namespace ZalmeVex.Devices.Fiscal;

/// <summary>
/// Shortens an item name to what the fiscal printer carries: two lines of 25
/// characters each. Everything longer is cut off on the receipt — so cut here,
/// once, and cut deliberately: at a space when asked to and there is one, so a
/// shortened name ends at a word.
/// </summary>
public static class FiscalNames
{
    public const int LineWidth = 25;

    /// <summary>
    /// Names typed in the Latin keyboard layout of Macedonian Cyrillic are
    /// mapped back to Cyrillic, and a character the printer's code page cannot
    /// carry becomes a space rather than a question mark.
    /// </summary>
    private const string Latin = """ABVGD}E|ZYIJKLQMNWOPRST"UFHC:X{abvgd]e\zyijklqmnwoprst'ufhc;x[""";
    private const string Cyrillic = """АБВГДЃЕЖЗЅИЈКЛЉМНЊОПРСТЌУФХЦЧЏШабвгдѓежзѕијклљмнњопрстќуфхцчџш""";

    private static readonly Encoding CodePage = AccentFrame.Encoding;

    public static string Clean(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        // The result keeps the input's length, one character for one, so widths measured later
        // match the original name.
        var result = new char[name.Length];
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            // The Latin and Cyrillic strings pair by position, so both must stay the same length
            // and in the same order.
            var mirrored = Latin.IndexOf(c);
            if (mirrored >= 0)
                c = Cyrillic[mirrored];
            result[i] = char.IsControl(c) || !Fits(c) ? ' ' : c;
        }
        return new string(result);
    }

    /// <summary>
    /// ASCII always passes; any other character fits only if it survives a round trip through the
    /// printer's encoding unchanged.
    /// </summary>
    private static bool Fits(char c)
    {
        if (c < 0x80) return true;
        var text = c.ToString();
        return CodePage.GetString(CodePage.GetBytes(text)) == text;
    }

    /// <summary>
    /// What two fiscal lines carry of a product's name: at most 25 characters
    /// each. With <paramref name="atWord"/>, cut at a space when one comes at
    /// least 12 characters in, so the name ends at a word; cut at the width
    /// otherwise.
    /// </summary>
    public static (string First, string Second) Lines(string name, bool atWord = false)
    {
        var text = Clean(name);
        // Names of 25 characters or fewer take one line; trimming happens after the length test.
        if (text.Length <= LineWidth)
            return (text.Trim(), string.Empty);

        var cut = Cut(text, atWord);
        var rest = text[cut..].Trim();
        // Text past the second line's cut is dropped, so at most two lines are kept.
        return (text[..cut].Trim(), rest.Length <= LineWidth ? rest : rest[..Cut(rest, atWord)].Trim());
    }

    private static int Cut(string text, bool atWord)
    {
        if (atWord)
        {
            // Searches backwards from index 25 toward the start, so the space found is the last
            // one in the first 26 characters, and cutting there leaves at most 25 before it.
            var space = text.LastIndexOf(' ', LineWidth);
            // A space before index 12 is ignored so the first line is not left too short; for
            // "AAAAA BBBBB…" the cut stays at 25.
            if (space >= 12)
                return space;
        }
        return LineWidth;
    }
}
