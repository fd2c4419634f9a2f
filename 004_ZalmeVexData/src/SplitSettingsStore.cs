using ZalmeVex.Core.Ports;

namespace ZalmeVex.Data;

/// <summary>
/// Thin routing wrapper: per-till settings go to the local store, all other ones to the
/// shared store. Everything else looks at <see cref="ISettingsStore"/> and stays agnostic —
/// which is why this is a wrapper and not a change to call sites.
/// </summary>
public sealed class SplitSettingsStore : ISettingsStore
{
    private readonly ISettingsStore _local;
    private readonly ISettingsStore _shared;

    public SplitSettingsStore(ISettingsStore local, ISettingsStore shared)
    {
        _local = local;
        _shared = shared;
    }

    /// <summary>
    /// Every call picks its store by key alone, so one key is always read from and written to the
    /// same store.
    /// </summary>
    private ISettingsStore For(string key) => SettingKeys.IsTillLocal(key) ? _local : _shared;

    public Task<string?> GetAsync(string key, CancellationToken cancellationToken = default)
        => For(key).GetAsync(key, cancellationToken);

    public Task<bool> GetBoolAsync(string key, bool fallback = false, CancellationToken cancellationToken = default)
        => For(key).GetBoolAsync(key, fallback, cancellationToken);

    public Task SetAsync(string key, string? value, CancellationToken cancellationToken = default)
        => For(key).SetAsync(key, value, cancellationToken);
}
