using System.Globalization;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Core.Application;

/// <summary>
/// When a table's timer turns amber and red: minutes since the bill opened, and minutes without a
/// new order that also turn it amber.
/// </summary>
public sealed record FloorTimerSettings(int AmberMinutes, int RedMinutes, int IdleMinutes)
{
    public const string AmberKey = "floor.timer_amber_minutes";
    public const string RedKey = "floor.timer_red_minutes";
    public const string IdleKey = "floor.timer_idle_minutes";

    public static FloorTimerSettings Default { get; } = new(60, 120, 30);

    /// <summary>The stored minutes; a missing or unreadable value keeps its default.</summary>
    public static async Task<FloorTimerSettings> ReadAsync(ISettingsStore settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        async Task<int> Read(string key, int fallback) =>
            int.TryParse(await settings.GetAsync(key, cancellationToken).ConfigureAwait(false), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var minutes) && minutes > 0 ? minutes : fallback;
        return new FloorTimerSettings(
            await Read(AmberKey, Default.AmberMinutes).ConfigureAwait(false),
            await Read(RedKey, Default.RedMinutes).ConfigureAwait(false),
            await Read(IdleKey, Default.IdleMinutes).ConfigureAwait(false));
    }
}

/// <summary>How long a table has been open, in words and as a level.</summary>
public static class FloorTimer
{
    /// <summary>"35 мин" under an hour, "1 ч 05 мин" above; never negative.</summary>
    public static string Minutes(DateTime opened, DateTime now)
    {
        var minutes = Math.Max(0, (int)(now - opened).TotalMinutes);
        return minutes < 60
            ? $"{minutes} мин"
            : string.Create(CultureInfo.InvariantCulture, $"{minutes / 60} ч {minutes % 60:00} мин");
    }

    /// <summary>
    /// Red once the bill has been open RedMinutes, amber once AmberMinutes, or once IdleMinutes
    /// have passed since the last order (the opening when nothing was ordered yet).
    /// </summary>
    public static TimerLevel Of(DateTime opened, DateTime? lastOrder, DateTime now, FloorTimerSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var open = now - opened;
        if (open >= TimeSpan.FromMinutes(settings.RedMinutes)) return TimerLevel.Red;
        if (open >= TimeSpan.FromMinutes(settings.AmberMinutes)) return TimerLevel.Amber;
        return now - (lastOrder ?? opened) >= TimeSpan.FromMinutes(settings.IdleMinutes) ? TimerLevel.Amber : TimerLevel.None;
    }
}

/// <summary>The fiscal printer's date and time, as its replies write them: "dd-MM-yy HH:mm:ss".</summary>
public static class FiscalClockFormat
{
    public const string Format = "dd-MM-yy HH:mm:ss";

    /// <summary>The moment, or null when the text is not in the printer's format.</summary>
    public static DateTime? Parse(string? text) =>
        DateTime.TryParseExact((text ?? string.Empty).Trim(), Format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)
            ? at : null;
}
