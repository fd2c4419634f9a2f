/*
 * Keeps one row per product in zalmevex_product_menu through the injected IDbBridge, holding an
 * integer allergen mask and a description. GetAsync and GetAllAsync read rows and pass each
 * through Map, while SetAsync inserts the row or overwrites it when the product_id already exists.
 */
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Data.Stores;

/// <summary>
/// IProductMenuStore over zalmevex_product_menu: a product's allergen mask and the short
/// description the QR menu shows.
/// </summary>
public sealed class SqliteProductMenuStore : IProductMenuStore
{
    private readonly IDbBridge _bridge;

    public SqliteProductMenuStore(IDbBridge bridge)
    {
        _bridge = bridge;
    }

    public async Task<ProductMenuInfo?> GetAsync(long productId, CancellationToken cancellationToken = default)
    {
        var result = await _bridge.QueryAsync(
            "SELECT product_id, allergens, description FROM zalmevex_product_menu WHERE product_id = @product;",
            new Dictionary<string, object?> { ["product"] = productId },
            cancellationToken).ConfigureAwait(false);
        // First is null when the product has no row, so callers get null rather than an empty
        // entry.
        return result.First is { } row ? Map(row) : null;
    }

    public async Task<IReadOnlyDictionary<long, ProductMenuInfo>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        var result = await _bridge.QueryAsync(
            "SELECT product_id, allergens, description FROM zalmevex_product_menu;",
            null, cancellationToken).ConfigureAwait(false);
        // ToDictionary throws on a repeated key; product_id is the conflict target of SetAsync's
        // upsert, so each id occurs once.
        return result.Rows.Select(Map).ToDictionary(m => m.ProductId);
    }

    /// <summary>Writes the product's row, replacing what it held.</summary>
    public Task SetAsync(ProductMenuInfo info, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(info);
        // A null description is stored as empty text, so reads give "" rather than null.
        return _bridge.ExecuteAsync(
            "INSERT INTO zalmevex_product_menu (product_id, allergens, description) VALUES (@product, @allergens, @description)\n" +
            "ON CONFLICT (product_id) DO UPDATE SET allergens = excluded.allergens, description = excluded.description;",
            new Dictionary<string, object?>
            {
                ["product"] = info.ProductId, ["allergens"] = info.Allergens, ["description"] = info.Description ?? string.Empty,
            },
            cancellationToken);
    }

    /// <summary>
    /// NULL columns read as 0 for product_id and allergens and as "" for description.
    /// </summary>
    private static ProductMenuInfo Map(DbRow row) => new(
        row.GetInt64("product_id") ?? 0, row.GetInt32("allergens") ?? 0, row.GetString("description") ?? string.Empty);
}
