using ZalmeVex.Core.Ports;

namespace ZalmeVex.Till;

/// <summary>
/// Each user's own choice between the touch order screen and the keyboard one, kept in the
/// settings as "Touch" or "Keyboard".
/// </summary>
public static class ScreenModePreference
{
    public static string Key(long userId) => $"screen.mode.{userId}";

    /// <summary>The user's saved mode, or <paramref name="fallback"/> when none is saved.</summary>
    public static async Task<string> ReadAsync(ISettingsStore settings, long userId, string fallback)
        => await settings.GetAsync(Key(userId)).ConfigureAwait(false) is { Length: > 0 } mode ? mode : fallback;

    public static Task SaveAsync(ISettingsStore settings, long userId, bool keyboard)
        => settings.SetAsync(Key(userId), keyboard ? "Keyboard" : "Touch");
}
