using ZalmeVex.Core.Ports;

namespace ZalmeVex.Core.Application;

/// <summary>The single process-wide switch for the sync/erp backend (<c>settings.backend</c>).</summary>
public sealed class BackendSelection
{
    /// <summary>The settings key that holds the selection (value <c>Stratus</c> or <c>Erp</c>).</summary>
    public const string SettingKey = "backend";

    /// <summary>Stable settings values, not UI labels.</summary>
    public const string Stratus = "Stratus";  // the Stratus backend (the default)

    public const string Erp = "Erp";          // the /erp/v1/* backend

    /// <summary>
    /// The flag is volatile so that threads reading IsErp see a value written from another thread.
    /// </summary>
    private volatile bool _isErp;

    /// <summary>True when the /erp/v1/* backend is active; false = Stratus (the default).</summary>
    public bool IsErp { get => _isErp; set => _isErp = value; }

    public async Task LoadAsync(ISettingsStore settings, System.Threading.CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var value = await settings.GetAsync(SettingKey, cancellationToken).ConfigureAwait(false);
        // A missing or unrecognised value falls back to Stratus. The match ignores case.
        IsErp = string.Equals(value, Erp, StringComparison.OrdinalIgnoreCase);
    }

    public async Task SaveAsync(ISettingsStore settings, bool erp, System.Threading.CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The setting is written before the flag changes, so a failed write leaves the in-memory
        // choice as it was.
        await settings.SetAsync(SettingKey, erp ? Erp : Stratus, cancellationToken).ConfigureAwait(false);
        IsErp = erp;
    }
}
