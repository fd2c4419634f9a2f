/*
 * Reads products, product groups, users, dining sections, tables and VAT rules through the
 * injected IDbBridge and maps each result row into a domain record. Every query uses named
 * parameters; product queries share the ProductColumns select list and the Map row mapper, while
 * user queries share MapUser. Single-result lookups fetch up to two rows and return null unless
 * exactly one came back, so an ambiguous barcode, code or PIN yields no match. Most queries skip
 * rows flagged removed, but GetUserAsync does not. The class keeps no state besides the bridge
 * reference.
 */
using System.Runtime.CompilerServices;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Data.Stores;

/// <summary>Read-only lookup of the shared master data on the bridge.</summary>
public sealed class SqliteMasterDataStore : IMasterDataStore
{
    private readonly IDbBridge _bridge;
    public SqliteMasterDataStore(IDbBridge bridge)
    {
        _bridge = bridge;
    }

    /// <summary>
    /// Column list interpolated into every product SELECT so that Map always finds the columns it
    /// reads. group_color comes from a correlated subquery on the product's group, so it is null
    /// when group_id is null or matches no group row; the subquery does not check whether the group
    /// is removed.
    /// </summary>
    const string ProductColumns = """
        id, code, name, short_name, group_id, uom, price_with_vat,
        vat_rate, vat_group, made_in_mk, button_color, stock_qty,
        (SELECT g.color FROM md_product_group g WHERE g.id = md_product.group_id) AS group_color
        """;

    /// <summary>
    /// The barcode is trimmed before binding. LIMIT 2 is enough to tell one match from several: a
    /// barcode linked to two live products returns two rows, and the method returns null rather
    /// than picking one. FindAllByBarcodeAsync returns those candidates instead.
    /// </summary>
    public async Task<ProductInfo?> FindByBarcodeAsync(string barcode, CancellationToken cancellationToken = default)
    {
        var result = await _bridge.QueryAsync(
            $"""
            SELECT {ProductColumns} FROM md_product
            WHERE removed = 0 AND id IN (
                SELECT product_id FROM md_barcode WHERE removed = 0 AND barcode = @barcode)
            LIMIT 2;
            """,
            new Dictionary<string, object?> { ["barcode"] = barcode.Trim() },
            cancellationToken).ConfigureAwait(false);

        return result.Count == 1 ? Map(result.Rows[0]) : null;
    }

    /// <summary>
    /// Returns every live product for the trimmed barcode, sorted by name and capped at 20. When
    /// nothing matches, the list is empty rather than null.
    /// </summary>
    public async Task<IReadOnlyList<ProductInfo>> FindAllByBarcodeAsync(string barcode, CancellationToken cancellationToken = default)
    {
        var result = await _bridge.QueryAsync(
            $"""
            SELECT {ProductColumns} FROM md_product
            WHERE removed = 0 AND id IN (
                SELECT product_id FROM md_barcode WHERE removed = 0 AND barcode = @barcode)
            ORDER BY name LIMIT 20;
            """,
            new Dictionary<string, object?> { ["barcode"] = barcode.Trim() },
            cancellationToken).ConfigureAwait(false);

        var list = new List<ProductInfo>();
        list.AddRange(result.Rows.Select(Map));
        return list;
    }

    /// <summary>
    /// Counts active, non-removed users with this PIN, which lets callers tell a unique PIN from a
    /// shared one. A null, empty or whitespace PIN returns 0 without a query. The PIN is bound
    /// exactly as given and is not trimmed.
    /// </summary>
    public async Task<int> CountUsersWithPinAsync(string pin, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(pin))
        {
            return 0;
        }

        var result = await _bridge.QueryAsync(
            "SELECT COUNT(*) AS cnt FROM md_user WHERE removed = 0 AND is_active = 1 AND pin = @pin;",
            new Dictionary<string, object?> { ["pin"] = pin },
            cancellationToken).ConfigureAwait(false);
        // COUNT is read as a 64-bit value and narrowed to int. A missing row or a null value gives
        // 0.
        return (int)(result.First?.GetInt64("cnt") ?? 0);
    }

    /// <summary>
    /// Same exactly-one rule as FindByBarcodeAsync, applied to the trimmed product code.
    /// </summary>
    public async Task<ProductInfo?> FindByCodeAsync(string code, CancellationToken cancellationToken = default)
    {
        var result = await _bridge.QueryAsync(
            $"""
            SELECT {ProductColumns} FROM md_product WHERE removed = 0 AND code = @code LIMIT 2;
            """,
            new Dictionary<string, object?> { ["code"] = code.Trim() },
            cancellationToken).ConfigureAwait(false);

        return result.Count == 1 ? Map(result.Rows[0]) : null;
    }

    /// <summary>
    /// Returns the first matching row, and returns null when the id is unknown or the product is
    /// removed.
    /// </summary>
    public async Task<ProductInfo?> GetProductAsync(long id, CancellationToken cancellationToken = default)
    {
        var result = await _bridge.QueryAsync(
            $"SELECT {ProductColumns} FROM md_product WHERE id = @id AND removed = 0;",
            new Dictionary<string, object?> { ["id"] = id },
            cancellationToken).ConfigureAwait(false);
        var row = result.First;
        return row is not null ? Map(row) : null;
    }

    /// <summary>
    /// The trimmed text is turned into a contains-pattern twice: once as typed, matched against
    /// code, name and short_name, and once lowercased, matched against search_key. The limit is
    /// bound as a parameter.
    /// </summary>
    public async Task<IReadOnlyList<ProductInfo>> SearchProductsAsync(string text, int limit = 50, CancellationToken cancellationToken = default)
    {
        var pattern = Contains(text.Trim());
        var lowered = Contains(text.Trim().ToLowerInvariant());
        var result = await _bridge.QueryAsync(
            $"""
            SELECT {ProductColumns} FROM md_product
            WHERE removed = 0
              AND (search_key LIKE @lowered ESCAPE '\'
                   OR code LIKE @pattern ESCAPE '\' OR name LIKE @pattern ESCAPE '\'
                   OR short_name LIKE @pattern ESCAPE '\')
            ORDER BY name LIMIT @limit;
            """,
            new Dictionary<string, object?> { ["pattern"] = pattern, ["lowered"] = lowered, ["limit"] = limit },
            cancellationToken).ConfigureAwait(false);

        var list = new List<ProductInfo>();
        list.AddRange(result.Rows.Select(Map));
        return list;
    }

    /// <summary>
    /// Backslash is escaped first. Escaping it after % and _ would double the backslashes just
    /// added for them. Example: 50%_a becomes %50\%\_a%, so with ESCAPE '\' the % and _ match
    /// literally and only the outer % signs act as wildcards.
    /// </summary>
    private static string Contains(string text) =>
        "%" + text.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";

    /// <summary>
    /// Live products of one group, sorted by name. An unknown group id gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<ProductInfo>> GetProductsOfGroupAsync(long groupId, CancellationToken cancellationToken = default)
    {
        var result = await _bridge.QueryAsync(
            $"SELECT {ProductColumns} FROM md_product WHERE removed = 0 AND group_id = @group ORDER BY name;",
            new Dictionary<string, object?> { ["group"] = groupId },
            cancellationToken).ConfigureAwait(false);
        var list = new List<ProductInfo>();
        list.AddRange(result.Rows.Select(Map));
        return list;
    }

    /// <summary>
    /// Selects live products that cannot be reached through a live group with show_in_sale = 1.
    /// This covers products with no group, products whose group is removed or hidden, and products
    /// whose group_id matches no group row.
    /// </summary>
    public async Task<IReadOnlyList<ProductInfo>> GetProductsOfHiddenGroupsAsync(CancellationToken cancellationToken = default)
    {
        var result = await _bridge.QueryAsync(
            $"""
            SELECT {ProductColumns} FROM md_product
             WHERE removed = 0
               AND (group_id IS NULL
                    OR group_id NOT IN (SELECT id FROM md_product_group WHERE removed = 0 AND show_in_sale = 1))
             ORDER BY name;
            """,
            null,
            cancellationToken).ConfigureAwait(false);
        var list = new List<ProductInfo>();
        list.AddRange(result.Rows.Select(Map));
        return list;
    }

    /// <summary>
    /// Groups are sorted by sort_order, then by name. A null sort_order becomes 0.
    /// </summary>
    public async Task<IReadOnlyList<ProductGroupInfo>> GetGroupsAsync(CancellationToken cancellationToken = default)
    {
        var result = await _bridge.QueryAsync(
            "SELECT id, name, short_name, color, sort_order, show_in_sale FROM md_product_group WHERE removed = 0 ORDER BY sort_order, name;",
            null,
            cancellationToken).ConfigureAwait(false);
        var list = new List<ProductGroupInfo>();
        list.AddRange(result.Rows.Select(r => new ProductGroupInfo(
            r.GetInt64("id") ?? 0,
            r.GetString("name") ?? string.Empty,
            r.GetString("short_name") ?? string.Empty,
            r.GetString("color"),
            r.GetInt32("sort_order") ?? 0,
            r.GetInt32("show_in_sale") != 0)));
        return list;
    }

    /// <summary>
    /// Returns null for a blank PIN, and also when two or more active users share the PIN.
    /// CountUsersWithPinAsync distinguishes those cases.
    /// </summary>
    public async Task<UserInfo?> FindUserByPinAsync(string pin, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(pin))
        {
            return null;
        }

        var result = await _bridge.QueryAsync(
            """
            SELECT id, username, display_name, is_supervisor, can_discount, discount_limit
            FROM md_user WHERE removed = 0 AND is_active = 1 AND pin = @pin LIMIT 2;
            """,
            new Dictionary<string, object?> { ["pin"] = pin },
            cancellationToken).ConfigureAwait(false);

        return result.Count == 1 ? MapUser(result.Rows[0]) : null;
    }

    /// <summary>
    /// Filters on id only, so removed and inactive users are returned as well.
    /// </summary>
    public async Task<UserInfo?> GetUserAsync(long remoteId, CancellationToken cancellationToken = default)
    {
        var result = await _bridge.QueryAsync(
            """
            SELECT id, username, display_name, is_supervisor, can_discount, discount_limit
            FROM md_user WHERE id = @id;
            """,
            new Dictionary<string, object?> { ["id"] = remoteId },
            cancellationToken).ConfigureAwait(false);
        var row = result.First;
        return row is not null ? MapUser(row) : null;
    }

    /// <summary>
    /// Only active sections are returned, sorted by sort_order, then by name. A null id maps to
    /// Guid.Empty.
    /// </summary>
    public async Task<IReadOnlyList<SectionInfo>> GetSectionsAsync(CancellationToken cancellationToken = default)
    {
        var result = await _bridge.QueryAsync(
            "SELECT id, name, sort_order FROM zalmevex_section WHERE is_active = 1 ORDER BY sort_order, name;",
            null,
            cancellationToken).ConfigureAwait(false);
        var list = new List<SectionInfo>();
        list.AddRange(result.Rows.Select(r => new SectionInfo(
            r.GetGuid("id") ?? Guid.Empty,
            r.GetString("name") ?? string.Empty,
            r.GetInt32("sort_order") ?? 0)));
        return list;
    }

    /// <summary>
    /// Active tables of one section. Tables with is_fixed set sort first, then tables are ordered
    /// by grid row, grid column and name.
    /// </summary>
    public async Task<IReadOnlyList<TableInfo>> GetTablesAsync(Guid sectionId, CancellationToken cancellationToken = default)
    {
        var result = await _bridge.QueryAsync(
            """
            SELECT id, section_id, name, grid_row, grid_col, is_fixed FROM zalmevex_table
            WHERE is_active = 1 AND section_id = @section ORDER BY is_fixed DESC, grid_row, grid_col, name;
            """,
            new Dictionary<string, object?> { ["section"] = sectionId },
            cancellationToken).ConfigureAwait(false);
        var list = new List<TableInfo>();
        list.AddRange(result.Rows.Select(r => new TableInfo(
            r.GetGuid("id") ?? Guid.Empty,
            r.GetGuid("section_id") ?? Guid.Empty,
            r.GetString("name") ?? string.Empty,
            r.GetInt32("grid_row") ?? 0,
            r.GetInt32("grid_col") ?? 0,
            r.GetBoolean("is_fixed"))));
        return list;
    }

    /// <summary>
    /// Builds VAT rules from two separate queries: all VAT groups ordered by code, and the first
    /// sys_terminal row.
    /// </summary>
    public async Task<VatRules> GetVatRulesAsync(CancellationToken cancellationToken = default)
    {
        var rows = await _bridge.QueryAsync(
            "SELECT group_code, rate FROM md_vat_group ORDER BY group_code;",
            null,
            cancellationToken).ConfigureAwait(false);

        var terminal = await _bridge.QueryAsync("SELECT is_vat_payer FROM sys_terminal LIMIT 1;", null, cancellationToken).ConfigureAwait(false);
        // When the terminal row is missing or the flag is null, the terminal is treated as a VAT
        // payer.
        var vatPayer = terminal.First?.GetBoolean("is_vat_payer") ?? true;
        // Every group_code goes through ParseGroup, so a single unrecognized code throws and fails
        // the whole call. A null rate becomes a 0 percent rate.
        var rates = rows.Rows.Select(r => new VatRate(
            ParseGroup(r.GetString("group_code")),
            new Percent(r.GetInt32("rate") ?? 0))).ToList();
        return new VatRules(vatPayer, rates);
    }

    /// <summary>
    /// Matches exactly the four codes shown, case-sensitively. Any other value, including a
    /// lowercase letter or null, reaches the discard arm and throws ArgumentOutOfRangeException.
    /// The method is internal, so other code in the assembly can reuse it.
    /// </summary>
    internal static VatGroup ParseGroup(string code) => code switch
    {
        "A" => VatGroup.A,
        "B" => VatGroup.B,
        "V" => VatGroup.V,
        "G" => VatGroup.G,
        _ => throw new ArgumentOutOfRangeException(nameof(code), code, "Unknown VAT group code"),
    };

    /// <summary>
    /// Missing numeric columns map to 0 and missing text to an empty string, while GroupId,
    /// ButtonColor and GroupColor stay nullable. Price and stock are wrapped as stored integers
    /// without conversion. Because VatGroup goes through ParseGroup, one row with a bad code makes
    /// the whole product query throw.
    /// </summary>
    static ProductInfo Map(DbRow row) => new(
        Id: row.GetInt64("id") ?? 0,
        Code: row.GetString("code") ?? string.Empty,
        Name: row.GetString("name") ?? string.Empty,
        ShortName: row.GetString("short_name") ?? string.Empty,
        GroupId: row.GetInt64("group_id"),
        Uom: row.GetString("uom") ?? string.Empty,
        Price: new Money(row.GetInt64("price_with_vat") ?? 0),
        VatRate: new Percent(row.GetInt32("vat_rate") ?? 0),
        VatGroup: ParseGroup(row.GetString("vat_group")),
        MadeInMk: row.GetBoolean("made_in_mk"),
        ButtonColor: row.GetString("button_color"),
        Stock: new Quantity(row.GetInt64("stock_qty") ?? 0),
        GroupColor: row.GetString("group_color"));

    /// <summary>
    /// DiscountLimit is set through an object initializer after construction. Its value comes from
    /// UserInfo.LimitOf, which receives the can_discount flag and the raw discount_limit, possibly
    /// null.
    /// </summary>
    static UserInfo MapUser(DbRow row) => new(
        Id: row.GetInt64("id") ?? 0,
        Username: row.GetString("username") ?? string.Empty,
        DisplayName: row.GetString("display_name") ?? string.Empty,
        IsSupervisor: row.GetBoolean("is_supervisor"),
        CanDiscount: row.GetBoolean("can_discount"))
    { DiscountLimit = UserInfo.LimitOf(row.GetBoolean("can_discount"), row.GetInt64("discount_limit")) };
}
