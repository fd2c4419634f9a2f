namespace ZalmeVex.Printing;

/// <summary>
/// How one model of slip printer lays a slip out: characters a line, the ESC/POS code page, and
/// the font and spacing used on a Windows queue (sizes in points, distances in hundredths of an
/// inch).
/// </summary>
public sealed class SlipPrinterProfile
{
    public string Name { get; set; } = "80mm";

    public int Columns { get; set; } = 48;

    /// <summary>The ESC/POS character table: 46 is Windows-1251 Cyrillic, 17 is PC866.</summary>
    public byte EscPosCodePage { get; set; } = 46;

    public string FontName { get; set; } = "Courier New";

    public float FontSize { get; set; } = 9f;

    public float HeadingFontSize { get; set; } = 12f;

    public float LineHeight { get; set; } = 15f;

    public float LeftMargin { get; set; } = 5f;

    public float TopMargin { get; set; } = 5f;

    public float HeadingGap { get; set; } = 4f;

    public bool Bold { get; set; }

    /// <summary>
    /// The profile a name points at: a name that carries "58" is a 58 mm roll (32 characters),
    /// anything else an 80 mm roll (48 characters). Every call gives a new instance the caller
    /// may change.
    /// </summary>
    public static SlipPrinterProfile For(string? name)
        => (name ?? string.Empty).Contains("58", StringComparison.Ordinal)
            ? new SlipPrinterProfile { Name = "58mm", Columns = 32, FontSize = 8f, HeadingFontSize = 10f, LineHeight = 13f }
            : new SlipPrinterProfile();
}
