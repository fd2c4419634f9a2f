using ZalmeVex.Core.Application;

namespace ZalmeVex.Core.Licensing;

/// <summary>Which edition the till runs as, and its licence state.</summary>
public sealed record Edition(EditionKind Kind, LicenceState State);

/// <summary>
/// The edition the till runs as, from whichever licence rules it: the till's own licence when it
/// stands alone, the Stratus plan otherwise, the external system's when that is the backend.
/// Without a licence the till is Free, and a feature outside the free set stays shut.
/// </summary>
public sealed class EditionService
{
    /// <summary>What a till without a licence may use.</summary>
    private static readonly IReadOnlySet<Feature> FreeFeatures = new HashSet<Feature>
    {
        Feature.Tables, Feature.Modifiers, Feature.PriceRules, Feature.Invoices, Feature.KitchenSlips,
        Feature.GuestScreen, Feature.PurchaseReminder,
    };

    private readonly DesktopLicenceGate _desktop;
    private readonly StratusLicenceGate _stratus;
    private readonly BackendSelection? _backend;
    private volatile Edition _current = new(EditionKind.Free, new LicenceState(LicenceMode.Free, string.Empty, null, null, TrialPolicy.Default.ProductLimit));

    public EditionService(DesktopLicenceGate desktop, StratusLicenceGate stratus, BackendSelection? backend = null)
    {
        _desktop = desktop;
        _stratus = stratus;
        _backend = backend;
    }

    /// <summary>The edition as last read.</summary>
    public Edition Current => _current;

    /// <summary>Reads the licences again and says which edition the till runs as.</summary>
    public async Task<Edition> RefreshAsync(CancellationToken cancellationToken = default)
    {
        var desktop = await _desktop.RefreshAsync(cancellationToken).ConfigureAwait(false);
        Edition edition;
        if (_desktop.IsStandalone)
            edition = new(_desktop.IsLicensed ? EditionKind.Desktop : EditionKind.Free, desktop);
        else
        {
            var stratus = await _stratus.RefreshAsync(cancellationToken).ConfigureAwait(false);
            edition = _stratus.IsLicensed
                ? new(_backend?.IsErp == true ? EditionKind.Erp : EditionKind.Stratus, stratus)
                : new(EditionKind.Free, stratus);
        }
        _current = edition;
        return edition;
    }

    /// <summary>
    /// Whether the edition allows the feature: a free till only the free set; a licensed one what
    /// its Stratus plan names (all of them when the plan names none). The purchase reminder is
    /// for free tills only.
    /// </summary>
    public bool Allows(Feature feature)
    {
        var edition = _current;
        if (edition.Kind == EditionKind.Free) return FreeFeatures.Contains(feature);
        if (feature == Feature.PurchaseReminder) return false;
        return _stratus.Lease is not { Features.Count: > 0 } lease || lease.Has(feature.ToString());
    }
}
