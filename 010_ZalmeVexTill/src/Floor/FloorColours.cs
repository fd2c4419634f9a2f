using System.Globalization;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Till;

/// <summary>One named shade of floor.</summary>
public sealed record FloorColour(string Name, string Hex);

/// <summary>
/// The colour of a room's floor where it has no picture: the shades offered, the one each room
/// stores, and the tones the plan draws with it.
/// </summary>
public static class FloorColours
{
    /// <summary>The floor a room has until one is chosen.</summary>
    public const string Default = "#ECE2D2";

    /// <summary>The setting that holds a room's floor colour is this prefix and the room's id.</summary>
    public const string KeyPrefix = "floor.colour.";

    /// <summary>The shades offered for a floor.</summary>
    public static IReadOnlyList<FloorColour> Palette { get; } =
    [
        new("Светол камен", "#ECE2D2"),
        new("Дрво", "#B58E68"),
        new("Теракота", "#D49A7E"),
        new("Шкрилец", "#5F6B77"),
        new("Графит", "#454A51"),
    ];

    /// <summary>The room's stored floor colour, or the default.</summary>
    public static async Task<string> ReadAsync(ISettingsStore settings, Guid sectionId)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return Normalise(await settings.GetAsync(KeyPrefix + sectionId.ToString("D")).ConfigureAwait(false));
    }

    /// <summary>"#RRGGBB" in capitals; "#rgb" and a missing '#' are read too, anything else is the
    /// default.</summary>
    public static string Normalise(string? hex)
    {
        var text = (hex ?? string.Empty).Trim().TrimStart('#');
        if (text.Length == 3) text = string.Concat(text.Select(c => new string(c, 2)));
        return text.Length == 6 && int.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _)
            ? "#" + text.ToUpperInvariant()
            : Default;
    }

    /// <summary>The colour's red, green and blue.</summary>
    public static (byte R, byte G, byte B) Rgb(string? hex)
    {
        var value = int.Parse(Normalise(hex).AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return ((byte)(value >> 16), (byte)(value >> 8), (byte)value);
    }

    /// <summary>The joints between the flagstones: a shade darker on a light floor, lighter on a
    /// dark one.</summary>
    public static (byte R, byte G, byte B) Seam(string? hex)
    {
        var (r, g, b) = Rgb(hex);
        return IsDark(hex)
            ? ((byte)(r + (255 - r) / 6), (byte)(g + (255 - g) / 6), (byte)(b + (255 - b) / 6))
            : ((byte)(r * 88 / 100), (byte)(g * 88 / 100), (byte)(b * 88 / 100));
    }

    /// <summary>Whether text on the floor must be light.</summary>
    public static bool IsDark(string? hex)
    {
        var (r, g, b) = Rgb(hex);
        return r * 0.299 + g * 0.587 + b * 0.114 < 128;
    }

    /// <summary>How strongly a faded table still shows: a dark floor swallows it sooner, so it
    /// keeps at least half.</summary>
    public static double FadedAlpha(string? hex, double alpha) => IsDark(hex) ? Math.Max(alpha, 0.5) : alpha;
}
