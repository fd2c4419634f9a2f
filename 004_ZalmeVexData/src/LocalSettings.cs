using ZalmeVex.Data.Stores;

namespace ZalmeVex.Data;

/// <summary>
/// The settings one till keeps about itself, in the local database.
/// </summary>
public static class LocalSettings
{
    /// <summary>
    /// Call this before the first read or write of a till setting.
    /// </summary>
    public static async Task<SqliteSettingsStore> OpenAsync(LocalBridge bridge, CancellationToken cancellationToken = default)
    {
        // a database created before the settings table existed lacks it, and the first
        // write would throw "no such table"
        await bridge.ExecuteAsync(
            "CREATE TABLE IF NOT EXISTS sys_setting (key TEXT PRIMARY KEY, value TEXT);", null, cancellationToken).ConfigureAwait(false);

        return new SqliteSettingsStore(bridge);
    }
}
