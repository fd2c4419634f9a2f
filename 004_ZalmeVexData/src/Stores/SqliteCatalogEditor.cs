/*
 * Lists and edits the product catalog in md_product and adds product groups to md_product_group.
 * ListAsync joins each product to its group name, filters by a lowercase search key and maps the
 * rows into CatalogEntry values. Creating and updating a product both run Validate, then a
 * code-uniqueness check through CodeTakenAsync, then Parameters, which builds the shared parameter
 * set including the stored search key. Update, retire and restore first call EnsureLocalAsync, so
 * only rows with is_local set and no remote_id change. A new id is read back by querying the
 * latest local row that has the same code or name.
 */
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Data.Stores;

public sealed class SqliteCatalogEditor : ICatalogEditor
{
    private readonly IDbBridge _bridge;

    public SqliteCatalogEditor(IDbBridge bridge)
    {
        _bridge = bridge;
    }

    public async Task<IReadOnlyList<CatalogEntry>> ListAsync(string search = "", CancellationToken cancellationToken = default)
    {
        // The search text is trimmed and lowercased to match search_key, which Parameters also
        // builds in lowercase; an empty key matches every row.
        var key = search.Trim().ToLowerInvariant();
        // Removed products are still returned: active ones come first, then local products before
        // the rest, then by name.
        var result = await _bridge.QueryAsync(
            """
            SELECT p.id, p.code, p.name, p.group_id, p.price_with_vat, p.vat_rate, p.vat_group,
                   p.stock_qty, p.is_local, p.removed, p.short_name, p.button_color, p.uom, p.made_in_mk,
                   IFNULL(g.name, '') AS group_name
              FROM md_product p
              LEFT JOIN md_product_group g ON g.id = p.group_id
             WHERE (@key = '' OR p.search_key LIKE '%' || @key || '%')
             ORDER BY p.removed, p.is_local DESC, p.name;
            """,
            new Dictionary<string, object?> { ["key"] = key },
            cancellationToken).ConfigureAwait(false);
        var products = new List<CatalogEntry>();
        // Missing numbers default to zero, the vat_group text goes through ParseGroup, and a null
        // or empty uom is shown as "ком".
        products.AddRange(result.Rows.Select(r => new CatalogEntry(
            r.GetInt64("id") ?? 0,
            r.GetString("code") ?? string.Empty,
            r.GetString("name") ?? string.Empty,
            r.GetInt64("group_id"),
            r.GetString("group_name") ?? string.Empty,
            new Money(r.GetInt64("price_with_vat") ?? 0),
            new Percent(r.GetInt32("vat_rate") ?? 0),
            ParseGroup(r.GetString("vat_group")),
            new Quantity(r.GetInt64("stock_qty") ?? 0),
            r.GetBoolean("is_local"),
            r.GetBoolean("removed"),
            r.GetString("short_name") ?? string.Empty,
            r.GetString("button_color"),
            r.GetString("uom") is { Length: > 0 } uom ? uom : "ком",
            r.GetBoolean("made_in_mk"))));
        return products;
    }

    public async Task<long> CreateProductAsync(CatalogDraft draft, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // Validation runs before any database access, so an empty code or name or a negative price
        // never reaches a query.
        Validate(draft);
        // A null exceptId checks the code against all non-removed products; a code held only by a
        // removed product counts as free.
        if (await CodeTakenAsync(draft.Code, null, cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidOperationException("Шифрата „" + draft.Code + "“ е веќе зафатена.");
        }
        // A new product is local with no remote_id, zero stock and not removed, and its
        // last_change stays NULL.
        await _bridge.ExecuteAsync(
            """
            INSERT INTO md_product (remote_id, is_local, code, name, short_name, group_id, uom,
                                    price_with_vat, vat_rate, vat_group, made_in_mk, button_color,
                                    stock_qty, removed, search_key, last_change)
            VALUES (NULL, 1, @code, @name, @shortName, @groupId, @uom,
                    @price, @vatRate, @vatGroup, @madeInMk, @color, 0, 0, @searchKey, NULL);
            """,
            Parameters(draft),
            cancellationToken).ConfigureAwait(false);
        // The new id is recovered as the highest-id local product with the trimmed code; 0 is
        // returned if none is found.
        var result = await _bridge.QueryAsync(
            "SELECT id FROM md_product WHERE code = @code AND is_local = 1 ORDER BY id DESC LIMIT 1;",
            new Dictionary<string, object?> { ["code"] = draft.Code.Trim() },
            cancellationToken).ConfigureAwait(false);
        return result.First?.GetInt64("id") ?? 0;
    }

    public async Task UpdateProductAsync(long id, CatalogDraft draft, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(draft);
        Validate(draft);
        // Runs before the code check, so a missing or remote product fails with the ownership
        // message first.
        await EnsureLocalAsync(id, cancellationToken).ConfigureAwait(false);
        // The product's own id is excluded, so keeping its current code is not treated as a
        // conflict.
        if (await CodeTakenAsync(draft.Code, id, cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidOperationException("Шифрата „" + draft.Code + "“ е веќе зафатена.");
        }
        // The update statement sets no button_color, stock or removed value, so those columns keep
        // their values even though the parameter set carries a color.
        var parameters = Parameters(draft);
        parameters["id"] = id;
        await _bridge.ExecuteAsync(
            """
            UPDATE md_product
               SET code = @code, name = @name, short_name = @shortName, group_id = @groupId, uom = @uom,
                   price_with_vat = @price, vat_rate = @vatRate, vat_group = @vatGroup,
                   made_in_mk = @madeInMk, search_key = @searchKey
             WHERE id = @id;
            """,
            parameters,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Retiring is a soft delete: the row stays, ListAsync still lists it after active products,
    /// and CodeTakenAsync no longer counts its code.
    /// </summary>
    public async Task RetireProductAsync(long id, CancellationToken cancellationToken = default)
    {
        await EnsureLocalAsync(id, cancellationToken).ConfigureAwait(false);
        await _bridge.ExecuteAsync(
            "UPDATE md_product SET removed = 1 WHERE id = @id;",
            new Dictionary<string, object?> { ["id"] = id },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reverses RetireProductAsync on a local product by clearing removed.
    /// </summary>
    public async Task RestoreProductAsync(long id, CancellationToken cancellationToken = default)
    {
        await EnsureLocalAsync(id, cancellationToken).ConfigureAwait(false);
        await _bridge.ExecuteAsync(
            "UPDATE md_product SET removed = 0 WHERE id = @id;",
            new Dictionary<string, object?> { ["id"] = id },
            cancellationToken).ConfigureAwait(false);
    }

    public async Task<long> CreateGroupAsync(string name, string? color = null, CancellationToken cancellationToken = default)
    {
        // A null or blank name is rejected after trimming; the color is stored as passed, possibly
        // null.
        var clean = (name ?? string.Empty).Trim();
        if (clean.Length == 0)
        {
            throw new InvalidOperationException("Групата мора да има назив.");
        }
        // The name fills both name and short_name, and sort_order is one more than the largest
        // across all groups (1 on an empty table), so a new group sorts last.
        await _bridge.ExecuteAsync(
            """
            INSERT INTO md_product_group (remote_id, is_local, name, short_name, color, sort_order,
                                          removed, last_change)
            VALUES (NULL, 1, @name, @name, @color,
                    (SELECT IFNULL(MAX(sort_order), 0) + 1 FROM md_product_group), 0, NULL);
            """,
            new Dictionary<string, object?> { ["name"] = clean, ["color"] = color },
            cancellationToken).ConfigureAwait(false);
        // Reads back the id the same way as for products: the latest local group with the trimmed
        // name, or 0.
        var result = await _bridge.QueryAsync(
            "SELECT id FROM md_product_group WHERE name = @name AND is_local = 1 ORDER BY id DESC LIMIT 1;",
            new Dictionary<string, object?> { ["name"] = clean },
            cancellationToken).ConfigureAwait(false);
        return result.First?.GetInt64("id") ?? 0;
    }

    /// <summary>
    /// Counts non-removed products whose code equals the trimmed code, with a null code treated as
    /// empty; when exceptId is set, that row is ignored.
    /// </summary>
    public async Task<bool> CodeTakenAsync(string code, long? exceptId = null, CancellationToken cancellationToken = default)
    {
        var result = await _bridge.QueryAsync(
            """
            SELECT COUNT(*) AS cnt FROM md_product
             WHERE code = @code AND removed = 0 AND (@exceptId IS NULL OR id <> @exceptId);
            """,
            new Dictionary<string, object?>
            {
                ["code"] = (code ?? string.Empty).Trim(),
                ["exceptId"] = exceptId,
            },
            cancellationToken).ConfigureAwait(false);
        return (result.First?.GetInt64("cnt") ?? 0) > 0;
    }

    /// <summary>
    /// A product counts as local only when is_local is true and remote_id is NULL; a missing row or
    /// any other combination throws.
    /// </summary>
    private async Task EnsureLocalAsync(long id, CancellationToken cancellationToken)
    {
        var result = await _bridge.QueryAsync(
            "SELECT is_local, remote_id FROM md_product WHERE id = @id;",
            new Dictionary<string, object?> { ["id"] = id },
            cancellationToken).ConfigureAwait(false);
        var row = result.First ?? throw new InvalidOperationException("Артиклот не постои.");
        if (!row.GetBoolean("is_local") || row.GetInt64("remote_id") is not null)
        {
            throw new InvalidOperationException("Артиклот доаѓа од Stratus и се менува таму, не на касата.");
        }
    }

    /// <summary>
    /// Checks only code, name and the sign of the price; a whitespace-only code or name fails the
    /// same as an empty one.
    /// </summary>
    private static void Validate(CatalogDraft draft)
    {
        if (string.IsNullOrWhiteSpace(draft.Code))
        {
            throw new InvalidOperationException("Артиклот мора да има шифра.");
        }
        if (string.IsNullOrWhiteSpace(draft.Name))
        {
            throw new InvalidOperationException("Артиклот мора да има назив.");
        }
        if (draft.Price.IsNegative)
        {
            throw new InvalidOperationException("Цената не може да биде негативна.");
        }
    }

    private static Dictionary<string, object?> Parameters(CatalogDraft draft)
    {
        var code = draft.Code.Trim();
        var name = draft.Name.Trim();
        // The short name falls back to the trimmed name when blank.
        var shortName = string.IsNullOrWhiteSpace(draft.ShortName) ? name : draft.ShortName.Trim();
        // Uom defaults to "ком"; the price is stored in minor units, the VAT rate in hundredths,
        // and the VAT group as the first character of the enum name (VatGroup.B gives "B", which
        // ParseGroup reads back); searchKey joins code, name and short name in lowercase, so code
        // "A1" and name "Milk" give "a1 milk milk".
        return new Dictionary<string, object?>
        {
            ["code"] = code,
            ["name"] = name,
            ["shortName"] = shortName,
            ["groupId"] = draft.GroupId,
            ["uom"] = string.IsNullOrWhiteSpace(draft.Uom) ? "ком" : draft.Uom.Trim(),
            ["price"] = draft.Price.Minor,
            ["vatRate"] = draft.VatRate.Hundredths,
            ["vatGroup"] = draft.VatGroup.ToString()[..1],
            ["madeInMk"] = draft.MadeInMk,
            ["color"] = draft.ButtonColor,
            ["searchKey"] = $"{code} {name} {shortName}".ToLowerInvariant(),
        };
    }

    /// <summary>
    /// Null or unrecognized codes fall back to VatGroup.A.
    /// </summary>
    private static VatGroup ParseGroup(string? code) => code switch
    {
        "A" => VatGroup.A,
        "B" => VatGroup.B,
        "V" => VatGroup.V,
        "G" => VatGroup.G,
        _ => VatGroup.A,
    };
}
