namespace ZalmeVex.Printing;

/// <summary>
/// One line of a slip, before it is assigned to a printer.
///
/// The slip is made of lines, not of a grid. The commission stations and the Windows
/// queue take a byte stream, while a text file and a line printer take text. Anything
/// that put a cell grid between a slip and its printer would have to be redrawn by every
/// one of them. Here the grid lives where the slip is made. That is also where the sales
/// engineer decides how wide the paper is and what a bill looks like.
/// </summary>
public readonly record struct SlipLine(
    string Text,
    SlipStyle Style,
    // Right padding belongs to the line, not to the document: an item name and its price
    // are two columns on the one line, and an implementation that cannot honour two
    // columns can join them on the way out.
    string? RightText = null,
    // A tear-off line is a line of dashes or of equals; the character is not always a dash.
    char Pad = ' ')
{
    /// <summary>
    /// The line as a device with the given number of characters per line renders it:
    /// clipped or padded to the width, aligned by its style, with a rule filling the line.
    /// </summary>
    public string Render(int columns)
    {
        if (columns < 8)
        {
            // A receipt under eight characters is not a receipt.
            columns = 8;
        }

        if (Style == SlipStyle.Rule)
        {
            return new string(Text.Length > 0 ? Text[0] : '-', columns);
        }

        if (Style == SlipStyle.QrCode)
        {
            // A device with no QR module gets the caption with a marker where the code is,
            // so no one mistakes it for a total or a table name.
            var fallback = "[QR] " + (RightText ?? string.Empty);
            return fallback.Length > columns ? fallback[..columns] : fallback;
        }

        // Two columns: the left text and the right text kept apart. When there is not
        // room for both a space between them, the right one keeps the space and the left
        // one is cut — the amount is what a bill is read for.
        if (RightText is { } right)
        {
            var spaces = columns - Text.Length - right.Length;
            if (spaces >= 1)
            {
                return Text + new string(' ', spaces) + right;
            }

            var leftWidth = columns - right.Length - 1;
            if (leftWidth < 1)
            {
                // The amount alone does not fit: print as much of it as the slip has.
                return right.Length > columns ? right[^columns..] : right.PadLeft(columns);
            }

            return Text[..Math.Min(Text.Length, leftWidth)].PadRight(leftWidth) + " " + right;
        }

        var clipped = Text.Length <= columns ? Text : Text[..columns];

        return Style switch
        {
            SlipStyle.Centre => Centred(clipped, columns, Pad),
            SlipStyle.Right => clipped.PadLeft(columns),
            _ => clipped,
        };
    }

    /// <summary>
    /// Centred. When a pad character is given, it fills both sides, so the closing rule
    /// runs across the whole tape.
    /// </summary>
    private static string Centred(string text, int columns, char pad)
    {
        var offset = Math.Max(0, (columns - text.Length) / 2);
        if (pad != ' ')
        {
            return new string(pad, offset) + text
                + new string(pad, Math.Max(0, columns - text.Length - offset));
        }

        return text.PadLeft(text.Length + offset);
    }
}

public enum SlipStyle
{
    Normal,
    Bold,
    Heading,
    Centre,
    Right,
    Rule,

    /// <summary>A QR code: on an ESC/POS printer it is drawn; everywhere else a marker and the caption are printed.</summary>
    QrCode,
}
