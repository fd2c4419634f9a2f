using System.Globalization;

namespace ZalmeVex.Till;

/// <summary>Colours as the till writes them.</summary>
public static class Palette
{
    /// <summary>0xRRGGBB as "#RRGGBB".</summary>
    public static string Hex(int rgb) => "#" + (rgb & 0xFFFFFF).ToString("X6", CultureInfo.InvariantCulture);
}
