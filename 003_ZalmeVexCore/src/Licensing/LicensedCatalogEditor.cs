namespace ZalmeVex.Core.Licensing;

using ZalmeVex.Core.Ports;

/// <summary>
/// The free product limit on the catalogue's route to the database: a new or
/// restored product that would take the till past its limit is refused where
/// the write happens.
/// </summary>
/// <remarks>
/// Retiring a product and everything else but a new or restored product passes
/// through unchanged.
/// </remarks>
public sealed class LicensedCatalogEditor : ICatalogEditor
{
    /// <summary>
    /// Every call reaches this inner editor; the wrapper only adds the limit check.
    /// </summary>
    private readonly ICatalogEditor _inner;
    private readonly DesktopLicenceGate _gate;

    /// <summary>Wraps the app's catalogue editor.</summary>
    public LicensedCatalogEditor(ICatalogEditor inner, DesktopLicenceGate gate)
    {
        // Neither argument is null-checked here; a null fails on first use.
        _inner = inner;
        _gate = gate;
    }

    /// <summary>Reads never reach the limit.</summary>
    public Task<IReadOnlyList<CatalogEntry>> ListAsync(string search = "", CancellationToken cancellationToken = default)
        => _inner.ListAsync(search, cancellationToken);

    /// <summary>Refuses to create one product too many, with the licence's own words.</summary>
    public async Task<long> CreateProductAsync(CatalogDraft draft, CancellationToken cancellationToken = default)
    {
        // The limit check runs right before the write, but the count and the insert are not one
        // transaction.
        string? why = await _gate.WhyNoMoreProductsAsync(cancellationToken).ConfigureAwait(false);
        if (why is not null)
            throw new InvalidOperationException(why);

        // Reached only when the gate allows one more product.
        return await _inner.CreateProductAsync(draft, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Editing a product is never refused.</summary>
    public Task UpdateProductAsync(long id, CatalogDraft draft, CancellationToken cancellationToken = default)
        => _inner.UpdateProductAsync(id, draft, cancellationToken);

    /// <summary>Retiring frees a place; it is never refused.</summary>
    public Task RetireProductAsync(long id, CancellationToken cancellationToken = default)
        => _inner.RetireProductAsync(id, cancellationToken);

    /// <summary>Bring it back only while the limit still has a place.</summary>
    public async Task RestoreProductAsync(long id, CancellationToken cancellationToken = default)
    {
        // A restored product counts against the limit like a new one, since the count covers only
        // unretired products.
        string? why = await _gate.WhyNoMoreProductsAsync(cancellationToken).ConfigureAwait(false);
        if (why is not null) throw new InvalidOperationException(why);
        // Runs only after the gate has found a free place.
        await _inner.RestoreProductAsync(id, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>A new group is not a product, so it is never refused.</summary>
    public Task<long> CreateGroupAsync(string name, string? color = null, CancellationToken cancellationToken = default)
        => _inner.CreateGroupAsync(name, color, cancellationToken);

    /// <summary>The duplicate code check, passed through untouched.</summary>
    public Task<bool> CodeTakenAsync(string code, long? exceptId = null, CancellationToken cancellationToken = default)
        => _inner.CodeTakenAsync(code, exceptId, cancellationToken);
}
