using ZalmeVex.Core.Ports;

namespace ZalmeVex.Data.Stores;

/// <summary>
/// ISettingsStore over the sys_setting table (key, value) of one database.
/// </summary>
public sealed class SqliteSettingsStore : ISettingsStore
{
    private readonly IDbBridge _bridge;

    public SqliteSettingsStore(IDbBridge bridge)
    {
        _bridge = bridge;
    }

    public async Task<string?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        var result = await _bridge.QueryAsync(
            "SELECT value FROM sys_setting WHERE key = @key;",
            new Dictionary<string, object?> { ["key"] = key },
            cancellationToken).ConfigureAwait(false);
        return result.First?.GetString("value");
    }

    /// <summary>
    /// "true" and "1" read as on, "false" and "0" as off (any case); anything else, or no value,
    /// gives fallback.
    /// </summary>
    public async Task<bool> GetBoolAsync(string key, bool fallback = false, CancellationToken cancellationToken = default)
    {
        var value = (await GetAsync(key, cancellationToken).ConfigureAwait(false))?.Trim();
        if (value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase))
            return true;
        if (value == "0" || string.Equals(value, "false", StringComparison.OrdinalIgnoreCase))
            return false;
        return fallback;
    }

    /// <summary>Writes key, replacing an existing value; a null value deletes the key.</summary>
    public Task SetAsync(string key, string? value, CancellationToken cancellationToken = default) =>
        _bridge.ExecuteAsync(
            value is null
                ? "DELETE FROM sys_setting WHERE key = @key;"
                : "INSERT INTO sys_setting (key, value) VALUES (@key, @value)\nON CONFLICT (key) DO UPDATE SET value = excluded.value;",
            new Dictionary<string, object?> { ["key"] = key, ["value"] = value },
            cancellationToken);
}
