using ZalmeVex.Core.Ports;

namespace ZalmeVex.Core.Application;

/// <summary>
/// Защитава обявените ключове в подлежащото хранилище. Стар запис в явен вид
/// се чете и при първото четене се записва вече защитен. Ако разшифроването
/// не успее, се връща null.
/// </summary>
public sealed class ProtectedSettingsStore(
    ISettingsStore inner,
    ISecretProtector protector,
    IReadOnlySet<string>? keys = null) : ISettingsStore
{
    /// <summary>
    /// Отличава защитените стойности от старите записи в явен вид.
    /// </summary>
    public const string Prefix = "dpapi:";

    /// <summary>
    /// Какво се защитава, когато не са подадени ключове.
    /// </summary>
    public static readonly IReadOnlySet<string> DefaultKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "stratus.apiKey",
        "stratus.test.apiKey",
        "erp.key",
        "pulse.token",
    };

    /// <summary>
    /// Lookup is case-insensitive for the default keys; a passed set uses its own comparer.
    /// </summary>
    private readonly IReadOnlySet<string> _keys = keys ?? DefaultKeys;

    public bool IsSecret(string key) => _keys.Contains(key);

    public async Task<string?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        var stored = await inner.GetAsync(key, cancellationToken).ConfigureAwait(false);
        // Keys that are not secret, and missing values, pass through unchanged.
        if (stored is null || !IsSecret(key))
            return stored;

        if (!stored.StartsWith(Prefix, StringComparison.Ordinal))
        {
            // Стар запис в явен вид — записва се защитен, а се връща както е
            if (stored.Length > 0)
                await inner.SetAsync(key, Prefix + protector.Protect(stored), cancellationToken).ConfigureAwait(false);
            // The plain value is returned even though the stored copy is now protected.
            return stored;
        }

        try
        {
            return protector.Unprotect(stored[Prefix.Length..]);
        }
        catch (Exception)
        {
            // Unreadable protected data reads as missing rather than throwing.
            return null;
        }
    }

    /// <summary>
    /// Booleans are never protected, even for a key in the secret set.
    /// </summary>
    public Task<bool> GetBoolAsync(string key, bool fallback = false, CancellationToken cancellationToken = default) =>
        inner.GetBoolAsync(key, fallback, cancellationToken);

    /// <summary>
    /// Null or empty clears or stores the value in plain form; only non-empty secrets get the
    /// prefix.
    /// </summary>
    public Task SetAsync(string key, string? value, CancellationToken cancellationToken = default) =>
        inner.SetAsync(key, IsSecret(key) && !string.IsNullOrEmpty(value) ? Prefix + protector.Protect(value) : value, cancellationToken);
}
