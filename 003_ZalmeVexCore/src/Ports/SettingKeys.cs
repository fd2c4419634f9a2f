namespace ZalmeVex.Core.Ports;

/// <summary>Setting keys that are built per user, and which keys belong to one till alone.</summary>
public static class SettingKeys
{
    /// <summary>Devices attached to this till: the fiscal printer, the slip printer, the guest screen.</summary>
    private static readonly string[] TillLocalPrefixes = ["fiscal.", "slip.", "guest."];

    /// <summary>Whether the key is kept in this till's own database rather than the shared one.</summary>
    public static bool IsTillLocal(string key) =>
        TillLocalPrefixes.Any(prefix => key.StartsWith(prefix, StringComparison.Ordinal));

    /// <summary>"Only my tables" on the floor, remembered per waiter: user 42 gets "floor.mine_only.42".</summary>
    public static string FloorMineOnly(long userId) => $"floor.mine_only.{userId}";
}
