using ZalmeVex.Core.Ports;

namespace ZalmeVex.Till;

/// <summary>Whether the till may be left for the computer's desktop.</summary>
public static class TillExit
{
    /// <summary>Setting that shows the login's exit button on a kiosk till too.</summary>
    public const string KioskExitKey = "login.kiosk_exit";

    /// <summary>
    /// The till is the computer's only program: on Linux it runs as a service of systemd, which
    /// starts it again when it ends, and the user has no desktop or home folder to go to.
    /// </summary>
    public static bool IsKiosk => OperatingSystem.IsLinux()
        && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("INVOCATION_ID"));

    /// <summary>
    /// Whether the login screen shows "Излез": always on a till with a desktop, on a kiosk only when
    /// the setting asks for it.
    /// </summary>
    public static async Task<bool> LoginShowsExitAsync(IDbBridge? bridge)
    {
        if (!IsKiosk) return true;
        if (bridge is null) return false;
        var result = await bridge.QueryAsync("SELECT value FROM sys_setting WHERE key = @key",
            new Dictionary<string, object> { ["key"] = KioskExitKey }).ConfigureAwait(false);
        return result.First?.GetString("value") is "1" or "true";
    }
}
