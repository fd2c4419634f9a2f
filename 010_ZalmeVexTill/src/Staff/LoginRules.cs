using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data.Stores;

namespace ZalmeVex.Till;

/// <summary>What the login screen shows: the room or the PIN card, the animation, the hints and the punch texts.</summary>
public static class LoginRules
{
    /// <summary>The setting that chooses the login screen: "Room" shows the floor, anything else the PIN card.</summary>
    public const string ScreenKey = "login.screen";

    /// <summary>The setting that turns the login animation off ("false").</summary>
    public const string AnimationKey = "login.animation";

    /// <summary>How long the PIN panel over a table stays open without a key.</summary>
    public static TimeSpan PopupTimeout { get; } = TimeSpan.FromSeconds(20);

    /// <summary>Whether the login shows the room: asked for in the settings, and there are tables to show.</summary>
    public static async Task<bool> ShowsRoomAsync(IServiceProvider services)
    {
        if (services.GetService<ISettingsStore>() is not { } settings
            || !string.Equals(await settings.GetAsync(ScreenKey).ConfigureAwait(false), "Room", StringComparison.OrdinalIgnoreCase))
            return false;
        return services.GetService<IMasterDataStore>() is not { } floor
            || (await floor.GetSectionsAsync().ConfigureAwait(false)).Count > 0;
    }

    /// <summary>Whether the login's backdrop moves (on unless turned off).</summary>
    public static async Task<bool> AnimationOnAsync(ISettingsStore? settings) =>
        settings is null || await settings.GetBoolAsync(AnimationKey, true).ConfigureAwait(false);

    /// <summary>The hint over the PIN when a table was tapped.</summary>
    public static string TableHint(string tableName) => $"{tableName} — внесете го вашиот ПИН";

    /// <summary>
    /// The warning over the login: a day closed without its Z, a computer clock that is off (or
    /// that no time source confirmed), a fiscal device that cannot print. Null when all is well.
    /// </summary>
    public static async Task<string?> WarningAsync(ClosureCheck? closures, TrustedClock? clock, FiscalDeviceCheck? device)
    {
        var lines = new List<string>();
        if (closures is not null && await closures.MissingZReportAsync().ConfigureAwait(false) is { } day)
            lines.Add($"Денот {day:dd.MM.yyyy} не е затворен со Z-извештај. Затворете го пред да продавате.");
        if (clock is { WasAsked: true } && (!clock.IsTrusted || Math.Round(clock.Offset.Duration().TotalMinutes) >= 1))
            lines.Add(clock.Describe());
        if (device is not null
            && (device.Status is null ? await device.CheckAsync().ConfigureAwait(false) : device.Problem) is { } problem)
            lines.Add(problem);
        return lines.Count == 0 ? null : string.Join(Environment.NewLine, lines);
    }

    /// <summary>What is said after a punch of the work clock.</summary>
    public static string Punched(UserInfo user, Punch punch)
    {
        var text = punch.ClockedIn
            ? $"{user.DisplayName}: дојде во {punch.Shift.In:HH:mm}."
            : $"{user.DisplayName}: си замина во {punch.Shift.Out:HH:mm}.";
        return punch.LeftOpen is { } open ? $"{text} Претходната смена од {open.In:dd.MM. HH:mm} остана отворена." : text;
    }
}
