using System.Globalization;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Till;

/// <summary>A monitor the guest screen may take: its system name and how the page lists it.</summary>
public sealed record GuestMonitorChoice(string DeviceName, string Text);

/// <summary>The guest screen's settings as the page shows and saves them.</summary>
public sealed record GuestScreenValues(bool Enabled, string? Display, string Title, string SlideSeconds, string ThanksSeconds, bool HappyHour);

/// <summary>The guest-screen page's checks and work: its settings (read by the guest screen itself) and the till's own pictures.</summary>
public sealed class GuestScreenSetup(ISettingsStore settings, ITillDialogs dialogs)
{
    public async Task<GuestScreenValues> LoadAsync()
    {
        async Task<string> Read(string key) => await settings.GetAsync(key).ConfigureAwait(false) ?? string.Empty;
        var slide = await Read(GuestScreenKeys.SlideSeconds).ConfigureAwait(false);
        var thanks = await Read(GuestScreenKeys.ThanksSeconds).ConfigureAwait(false);
        return new GuestScreenValues(await settings.GetBoolAsync(GuestScreenKeys.Enabled).ConfigureAwait(false),
            await Read(GuestScreenKeys.Display).ConfigureAwait(false), await Read(GuestScreenKeys.Title).ConfigureAwait(false),
            slide.Length > 0 ? slide : "8", thanks.Length > 0 ? thanks : "10",
            await settings.GetAsync(GuestScreenKeys.HappyHour).ConfigureAwait(false) != "0");
    }

    /// <summary>The monitors to offer and the one to select: the saved one, else the second, else the only one.</summary>
    public static (IReadOnlyList<GuestMonitorChoice> Monitors, int Selected) Monitors(IReadOnlyList<string> names, string? saved)
    {
        var choices = names.Select((name, i) => new GuestMonitorChoice(name, $"Монитор {i + 1}" + (name.Length > 0 ? $": {name}" : string.Empty)))
            .ToList();
        var found = choices.FindIndex(c => c.DeviceName == saved);
        return (choices, found >= 0 ? found : choices.Count > 1 ? 1 : choices.Count - 1);
    }

    public static string Added(int count) => count == 1 ? "Сликата е додадена." : $"Додадени слики: {count}.";

    /// <summary>Removes one of the till's own pictures once confirmed.</summary>
    public async Task<bool> RemoveAsync(object owner, IGuestPromotionStore promotions, GuestPromotion picture)
    {
        if (picture.IsFromStratus || !await dialogs.AskAsync(owner, "Да се отстрани рекламата од екранот за гостинот?", "Отстрани", danger: true)
                .ConfigureAwait(false))
            return false;
        await promotions.DeleteAsync(picture.Id).ConfigureAwait(false);
        return true;
    }

    /// <summary>Checks and saves; null when saved, else why not.</summary>
    public async Task<SetupMessage?> SaveAsync(GuestScreenValues values)
    {
        static bool Seconds(string text) =>
            text.Trim().Length == 0 || int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var s) && s is >= 3 and <= 600;
        if (!Seconds(values.SlideSeconds) || !Seconds(values.ThanksSeconds))
            return new SetupMessage("Секундите се од 3 до 600.", true);
        if (values.Enabled && string.IsNullOrEmpty(values.Display))
            return new SetupMessage("Изберете го мониторот на гостинот.", true);
        await settings.SetAsync(GuestScreenKeys.Enabled, values.Enabled ? "true" : "false").ConfigureAwait(false);
        await settings.SetAsync(GuestScreenKeys.Display, values.Display).ConfigureAwait(false);
        await settings.SetAsync(GuestScreenKeys.Title, values.Title.Trim()).ConfigureAwait(false);
        await settings.SetAsync(GuestScreenKeys.SlideSeconds, values.SlideSeconds.Trim()).ConfigureAwait(false);
        await settings.SetAsync(GuestScreenKeys.ThanksSeconds, values.ThanksSeconds.Trim()).ConfigureAwait(false);
        await settings.SetAsync(GuestScreenKeys.HappyHour, values.HappyHour ? "1" : "0").ConfigureAwait(false);
        return null;
    }

    public static SetupMessage State(bool showing, bool enabled, string? done)
    {
        var state = showing ? "Екранот за гостинот е вклучен." : enabled ? "Екранот за гостинот не е отворен: проверете го мониторот." : "Екранот за гостинот е исклучен.";
        return new SetupMessage(done is null ? state : $"{done}. {state}", enabled && !showing);
    }
}
