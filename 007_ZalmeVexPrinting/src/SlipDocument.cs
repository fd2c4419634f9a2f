using System.Globalization;

namespace ZalmeVex.Printing;

/// <summary>
/// What leaves for a printer: a series of lines, each with a single style.
///
/// This is intentionally a document and not formatted text. Notepad and an ESC/POS
/// printer render the same tape differently. The first left-aligns everything and does
/// no word-wrap. The second changes code page when the text needs it, and it will
/// emphasise a word in the middle of a sentence if it is over-eager with styles. So the
/// document carries what was meant, in a unit each implementation can honour. The
/// amounts are formatted once, here.
/// </summary>
public sealed class SlipDocument
{
    private readonly List<SlipLine> _lines = new();

    public IReadOnlyList<SlipLine> Lines => _lines;

    /// <summary>Title of the job in the queue, e.g. "Kitchen #12".</summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>A bill opens the till; a kitchen slip must not.</summary>
    public bool OpenDrawer { get; set; }

    /// <summary>Tells the printer where the tear-off line is. Notepad simply ignores it.</summary>
    public bool Cut { get; set; } = true;

    public SlipDocument Add(SlipLine line)
    {
        _lines.Add(line);
        return this;
    }

    public SlipDocument Add(string text, SlipStyle style = SlipStyle.Normal)
    {
        _lines.Add(new SlipLine(text, style));
        return this;
    }

    public SlipDocument Blank() => Add(string.Empty);

    public SlipDocument Heading(string text) => Add(text, SlipStyle.Heading);

    public SlipDocument Centre(string text) => Add(text, SlipStyle.Centre);

    /// <summary>A line of characters stretched across the slip: the closing rule.</summary>
    public SlipDocument Centre(string text, char pad)
    {
        _lines.Add(new SlipLine(text, SlipStyle.Centre, Pad: pad));
        return this;
    }

    /// <summary>A QR code carrying the payload, with a caption.</summary>
    public SlipDocument Qr(string payload, string caption)
    {
        _lines.Add(new SlipLine(Text: payload, Style: SlipStyle.QrCode, RightText: caption));
        return this;
    }

    public SlipDocument Right(string text) => Add(text, SlipStyle.Right);

    /// <summary>A rule across the slip; the character is taken from <paramref name="character"/>.</summary>
    public SlipDocument Rule(char character = '-') => Add(character.ToString(), SlipStyle.Rule);

    /// <summary>Two columns on one line: the product on the left, the amount on the right.</summary>
    public SlipDocument Spread(string left, string right, SlipStyle style = SlipStyle.Normal)
    {
        _lines.Add(new SlipLine(left, style, right));
        return this;
    }

    /// <summary>The whole document as text, one rendered line after another.</summary>
    public string ToText(int columns)
    {
        var builder = new System.Text.StringBuilder();
        foreach (var line in _lines)
        {
            builder.AppendLine(line.Render(columns));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Macedonian separators: thousands are dots and decimals are a comma. That is what
    /// every slip has always looked like. A printer that disagreed with the rest of the
    /// system about the decimal point would have to be learned again.
    /// </summary>
    private static readonly NumberFormatInfo Macedonian = new()
    {
        NumberDecimalSeparator = ",",
        NumberGroupSeparator = ".",
        NegativeSign = "-",
    };

    public static string Amount(decimal value) => Number(value);

    public static string Number(decimal value) => value.ToString("#,##0.00", Macedonian);

    public static string Count(decimal value) => value.ToString("#,##0.###", Macedonian);
}
