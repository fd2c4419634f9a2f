namespace ZalmeVex.Core.Ports;

/// <summary>
/// Shop-wide name/value settings (pos_settings): notably the ИИН/БИН codes
/// the reports print. Port—adapters under Infrastructure/.
/// </summary>
public interface ISettingsStore
{
    /// <summary>
    /// The stored value for key, or null when absent.
    /// </summary>
    Task<string?> GetAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// The stored value parsed as on/off, or fallback when absent or
    /// anything but true/false—the same reading the credit-card flags get
    /// through productprovider.GetSetting(name, false).
    /// </summary>
    Task<bool> GetBoolAsync(
        string key, bool fallback = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes key, replacing an existing value.
    /// </summary>
    Task SetAsync(string key, string? value, CancellationToken cancellationToken = default);
}
