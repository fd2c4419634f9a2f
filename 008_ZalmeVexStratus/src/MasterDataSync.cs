/*
 * Pulls master data page by page from the back office through StratusClient and writes it into the
 * local database through IDbBridge as batches of upsert commands. RunAsync sets the order: the
 * config first on a full run, then groups, products, barcodes, users, customers and stock, then
 * the optional collaborator syncs, each only when its part is requested. Each entity's cursor is
 * read before a fetch and written after that page's batch is applied, so a later run continues
 * from the last stored page. Decimal strings from the back office are stored as scaled integers:
 * hundredths for money and rates, thousandths for stock.
 */
using System.Globalization;
using System.Net.Http.Json;
using ZalmeVex.Core.Ports;
using Microsoft.Extensions.Logging;
using ZalmeVex.Core.Application;

namespace ZalmeVex.Stratus;

/// <summary>
/// Pulls master data from the back office and keeps the local copy fresh.
///
/// Each entity's cursor is persisted in sys_sync_cursor, so an interrupted sync picks up where it
/// stopped. Button images are synced last, by a separate sync.
/// </summary>
public sealed class MasterDataSync
{
    /// <summary>
    /// Only the product fetch passes a page size. Groups, barcodes, users and customers read a
    /// single page per run and leave the rest to later runs through their saved cursor.
    /// </summary>
    private const int PageSize = 500;

    private readonly StratusClient _client;
    private readonly IDbBridge _bridge;
    /// <summary>
    /// When an optional sync is null, RunAsync skips it. When one fails, the failure is logged and
    /// the run goes on.
    /// </summary>
    private readonly ButtonImageSync? _images;
    private readonly PriceRuleSync? _priceRules;
    private readonly StationSync? _stations;
    private readonly ModifierSync? _modifiers;
    private readonly GuestPromotionSync? _guestScreen;
    private readonly InvoiceHeaderSync? _invoiceHeader;
    private readonly ILogger<MasterDataSync>? _log;
    // Set when the product sync of the current run stopped on a failed page.
    private bool _productsFailed;

    /// <summary>
    /// Only the client and the bridge are required. Each omitted collaborator turns its step in
    /// RunAsync into a no-op, and without a logger no warnings are written.
    /// </summary>
    public MasterDataSync(StratusClient client, IDbBridge bridge, ButtonImageSync? images = null,
        ILogger<MasterDataSync>? log = null, PriceRuleSync? priceRules = null, StationSync? stations = null,
        ModifierSync? modifiers = null, GuestPromotionSync? guestScreen = null, InvoiceHeaderSync? invoiceHeader = null)
    {
        _guestScreen = guestScreen;
        _invoiceHeader = invoiceHeader;
        _modifiers = modifiers;
        _client = client;
        _bridge = bridge;
        _images = images;
        _priceRules = priceRules;
        _stations = stations;
        _log = log;
    }

    /// <summary>On a full sync pulls the config first and saves it, so everything synced afterwards has
    /// the right licencee, warehouse and VAT table. Returns a report of what was stored.</summary>
    public async Task<SyncReport> RunAsync(CancellationToken cancellationToken = default,
        IReadOnlySet<string>? parts = null)
    {
        var report = new SyncReport();
        // This is reset at the start of each run, so a product failure in an earlier run does not
        // keep barcodes from syncing now.
        _productsFailed = false;

        // Only a full sync re-reads the config.
        if (parts == null)
        {
            var config = await _client.GetConfigAsync(cancellationToken).ConfigureAwait(false);
            // A missing or unsuccessful config ends the run before any entity is touched. The
            // client's last error is copied into the report, Failed is set and every count stays
            // zero.
            if (config == null || !config.Success)
            {
                report.Failed = true;
                report.Error = _client.LastError;
                return report;
            }
            // The config is saved before any entity sync because the product sync reads the VAT
            // group rates that this call writes.
            await SaveConfigAsync(config, cancellationToken).ConfigureAwait(false);
        }

        // The order matters. Groups come before products because products find their group through
        // the code-to-id settings that the group sync writes. Products come before barcodes
        // because a barcode row is only inserted when its product already exists.
        if (Wanted("groups"))    report.Groups    = await SyncGroupsAsync(cancellationToken).ConfigureAwait(false);
        if (Wanted("products"))  report.Products  = await SyncProductsAsync(cancellationToken).ConfigureAwait(false);
        // Barcodes are skipped only when this run's product sync stopped on a failed page. If
        // products were not requested, the flag stays false and barcodes still run.
        if (Wanted("barcodes") && !_productsFailed) report.Barcodes = await SyncBarcodesAsync(cancellationToken).ConfigureAwait(false);
        if (Wanted("users"))     report.Users     = await SyncUsersAsync(cancellationToken).ConfigureAwait(false);
        if (Wanted("customers")) report.Customers = await SyncCustomersAsync(cancellationToken).ConfigureAwait(false);
        if (Wanted("stock"))     report.Stock     = await SyncStockAsync(cancellationToken).ConfigureAwait(false);

        // The optional syncs share one pattern: any failure except cancellation is logged as a
        // warning and the run continues, while cancellation still reaches the caller.
        if (_priceRules != null && Wanted("pricerules"))
        {
            try { report.PriceRules = await _priceRules.RunAsync(cancellationToken).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            { _log?.LogWarning(ex, "Happy hours were not synced"); }
        }

        if (_modifiers != null && Wanted("modifiers"))
        {
            // The results of the modifier, invoice header and guest screen syncs are not recorded
            // in the report.
            try { await _modifiers.RunAsync(cancellationToken).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            { _log?.LogWarning(ex, "Modifiers were not synced"); }
        }

        if (_stations != null && Wanted("stations"))
        {
            // A negative result from the station sync is reported as zero.
            try { report.Stations = Math.Max(0, await _stations.RunAsync(cancellationToken).ConfigureAwait(false)); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            { _log?.LogWarning(ex, "Kitchen stations were not synced"); }
        }

        if (_invoiceHeader != null && Wanted("invoice"))
        {
            try { await _invoiceHeader.RunAsync(cancellationToken).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            { _log?.LogWarning(ex, "The invoice header was not synced"); }
        }

        if (_guestScreen != null && Wanted("guestscreen"))
        {
            try { await _guestScreen.RunAsync(cancellationToken).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            { _log?.LogWarning(ex, "Guest screen pictures were not synced"); }
        }

        if (_images != null && Wanted("images"))
        {
            // This catch has no exception filter, so a cancellation during the image sync is
            // logged like any other failure and the report is still returned.
            try { report.Images = await _images.RunAsync(cancellationToken).ConfigureAwait(false); }
            catch (Exception ex) { _log?.LogWarning(ex, "Button images were not synced"); }
        }

        return report;

        // An empty part set means nothing to send; only a missing one means everything.
        bool Wanted(string part) => parts == null || parts.Contains(part);
    }

    /// <summary>The terminal's config and the VAT table. vat_rate on local products is merely
    /// denormalised from here.</summary>
    private async Task SaveConfigAsync(StratusConfigResponse config, CancellationToken cancellationToken)
    {
        // All config commands go into one batch: the terminal row first, then the VAT groups, then
        // the product refresh that reads the group rates just written. The terminal UPDATE has no
        // WHERE clause, so every row of sys_terminal takes the config values.
        var commands = new List<DbCommand>
        {
            new(@"UPDATE sys_terminal
   SET licensee_id = @licensee, warehouse_id = @warehouse, pos_number = @pos,
       pos_name = @posName, is_vat_payer = @vatPayer;",
                new Dictionary<string, object?>
                {
                    ["licensee"] = config.LicenseeId, ["warehouse"] = config.WarehouseId,
                    ["pos"] = config.PosId, ["posName"] = config.PosName, ["vatPayer"] = config.VatPayer
                })
        };

        // Only groups that already have a row in md_vat_group change; a code without a row is
        // ignored. The rate is stored in hundredths, e.g. "18" becomes 1800, and valid_from is the
        // local time of this save as yyyyMMddHHmmss.
        foreach (var rate in config.VatRates)
            commands.Add(new DbCommand(
                "UPDATE md_vat_group SET rate = @rate, valid_from = @at WHERE group_code = @code;",
                new Dictionary<string, object?>
                {
                    ["rate"] = Hundredths(rate.Rate),
                    ["at"] = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture),
                    ["code"] = LatinGroupCode(rate.GroupCode)
                }));

        // Local products take the rate of their group; imported ones keep the rate they came with.
        commands.Add(new DbCommand(
            @"UPDATE md_product
   SET vat_rate = (SELECT g.rate FROM md_vat_group g WHERE g.group_code = md_product.vat_group)
 WHERE is_local = 1
   AND vat_rate <> (SELECT g.rate FROM md_vat_group g WHERE g.group_code = md_product.vat_group);"));

        await _bridge.ExecuteBatchAsync(commands, cancellationToken).ConfigureAwait(false);
        WarnAboutImpossibleRates(config);
    }

    /// <summary>Flags a VAT table that cannot produce correct receipts. The data is stored anyway.</summary>
    private void WarnAboutImpossibleRates(StratusConfigResponse config)
    {
        foreach (var rate in config.VatRates)
        {
            // Codes are mapped to Latin letters first, so the Cyrillic and Latin spellings of G
            // are checked the same way.
            var group = LatinGroupCode(rate.GroupCode);
            var hundredths = Hundredths(rate.Rate);
            // Group G must be zero for every terminal. For example, a G rate of "5" gives 500
            // hundredths and a warning showing 5%.
            if (group == "G" && hundredths != 0)
                _log?.LogWarning("ДДВ група Г е {Rate}% — Г е групата без ДДВ и мора да е 0%. "
                                 + "Проверете ги даночните групи во Stratus.", hundredths / 100m);
            // For a VAT payer, any group other than G with a zero rate is flagged, e.g. A sent as
            // "0".
            if (config.VatPayer && group != "G" && hundredths == 0)
                _log?.LogWarning("ДДВ групата {Group} е 0% за обврзник на ДДВ. Очекувано: А=18, Б=5, В=10, "
                                 + "Г=0 (Г само за необврзник). Сметките може да се печатат со погрешен данок.",
                                 rate.GroupCode);
        }
    }

    /// <summary>
    /// Reads one page of groups from the saved cursor. On a missing or failed response it returns
    /// zero and leaves the cursor as it was, so the next run asks for the same page.
    /// </summary>
    private async Task<int> SyncGroupsAsync(CancellationToken cancellationToken)
    {
        var cursor = await GetCursorAsync("groups", cancellationToken).ConfigureAwait(false);
        var page = await _client.GetGroupsAsync(cursor, cancellationToken).ConfigureAwait(false);
        if (page == null || !page.Success) return 0;

        var commands = new List<DbCommand>();
        foreach (var group in page.Groups)
        {
            commands.Add(new DbCommand(
                @"INSERT INTO md_product_group (remote_id, name, short_name, color, sort_order, show_in_sale, removed, last_change)
VALUES (@id, @name, @shortName, @color, @sortOrder, @showInSale, @removed, @lastChange)
ON CONFLICT (remote_id) DO UPDATE SET
    name = excluded.name, short_name = excluded.short_name, color = excluded.color,
    sort_order = excluded.sort_order, show_in_sale = excluded.show_in_sale,
    removed = excluded.removed, last_change = excluded.last_change;",
                new Dictionary<string, object?>
                {
                    ["id"] = group.Id, ["name"] = group.Name,
                    ["shortName"] = string.IsNullOrEmpty(group.ShortName) ? group.Name : group.ShortName,
                    ["color"] = group.Color, ["sortOrder"] = group.SortOrder,
                    ["showInSale"] = group.ShowInSale, ["removed"] = group.Removed,
                    ["lastChange"] = group.LastChange
                }));

            // Products name their group by code, so the group id of each code is remembered beside
            // the groups.
            commands.Add(new DbCommand(
                @"INSERT INTO sys_setting (key, value) VALUES (@key, @value)
ON CONFLICT (key) DO UPDATE SET value = excluded.value;",
                new Dictionary<string, object?> { ["key"] = GroupCodeKey(group.Code), ["value"] = group.Id.ToString(CultureInfo.InvariantCulture) }));
        }

        // The cursor is saved only after the batch has been applied. If the batch throws, the
        // exception leaves this method and the old cursor stays.
        await RunBatchAsync(commands, "groups", page.NextCursor, cancellationToken).ConfigureAwait(false);
        // The count is of rows received, removed ones included.
        return page.Groups.Count;
    }

    /// <summary>
    /// Loops over product pages, applying each page and saving its cursor before fetching the next.
    /// Returns the number of products received across all pages of this run.
    /// </summary>
    private async Task<int> SyncProductsAsync(CancellationToken cancellationToken)
    {
        var total = 0;
        var cursor = await GetCursorAsync("products", cancellationToken).ConfigureAwait(false);
        // The VAT groups are read once for the whole loop.
        var vatGroups = await ReadVatGroupsAsync(cancellationToken).ConfigureAwait(false);

        while (true)
        {
            var page = await _client.GetProductsAsync(cursor, PageSize, cancellationToken).ConfigureAwait(false);
            // A failed page stops the loop and sets the flag RunAsync uses to skip barcodes. Pages
            // already applied keep their saved cursor, so the next run resumes after them.
            if (page == null || !page.Success) { _productsFailed = true; break; }
            if (page.Products.Count == 0) break;

            var commands = new List<DbCommand>();
            foreach (var product in page.Products)
            {
                // This runs one settings query per product. A blank code, an unknown code or a
                // non-numeric stored value gives null; the insert's subquery then finds no group
                // and group_id is stored as NULL.
                var groupId = await GroupIdForCodeAsync(product.GroupCode, cancellationToken).ConfigureAwait(false);

                // On conflict, button_color, image_id and image_hash are not in the update list.
                // They keep the values written when the product was first inserted.
                commands.Add(new DbCommand(
                    @"INSERT INTO md_product (remote_id, code, name, short_name, group_id, uom, price_with_vat,
                        vat_rate, vat_group, made_in_mk, button_color, image_id, image_hash,
                        removed, search_key, last_change)
VALUES (@id, @code, @name, @shortName,
        (SELECT g.id FROM md_product_group g WHERE g.remote_id = @groupId),
        @uom, @price, @vatRate, @vatGroup, @madeInMk,
        @buttonColor, @imageId, @imageHash, @removed, @searchKey, @lastChange)
ON CONFLICT (remote_id) DO UPDATE SET
    code = excluded.code, name = excluded.name, short_name = excluded.short_name,
    group_id = excluded.group_id, uom = excluded.uom, price_with_vat = excluded.price_with_vat,
    vat_rate = excluded.vat_rate, vat_group = excluded.vat_group, made_in_mk = excluded.made_in_mk,
    removed = excluded.removed,
    search_key = excluded.search_key, last_change = excluded.last_change;",
                    new Dictionary<string, object?>
                    {
                        ["id"] = product.Id, ["code"] = product.Code, ["name"] = product.Name,
                        ["shortName"] = string.IsNullOrEmpty(product.ShortName) ? product.Name : product.ShortName,
                        ["groupId"] = groupId, ["uom"] = product.Uom,
                        ["price"] = Hundredths(product.PriceWithVat),
                        ["vatRate"] = Hundredths(product.Vat),
                        // The VAT group is the one whose rate matches the product's.
                        ["vatGroup"] = VatGroupFor(product.Vat, vatGroups),
                        ["madeInMk"] = product.MadeInMk,
                        ["buttonColor"] = product.ButtonColor,
                        ["imageId"] = product.ImageId, ["imageHash"] = product.ImageHash,
                        ["removed"] = product.Removed,
                        ["searchKey"] = $"{product.Code} {product.Name} {product.ShortName}".ToLowerInvariant(),
                        ["lastChange"] = product.LastChange
                    }));
            }

            await RunBatchAsync(commands, "products", page.NextCursor, cancellationToken).ConfigureAwait(false);
            total += page.Products.Count;

            // The loop stops when the server reports no more pages, sends no next cursor, or
            // repeats the cursor just used. The last check keeps a server that echoes its cursor
            // from looping forever.
            if (!page.HasMore || string.IsNullOrEmpty(page.NextCursor) || page.NextCursor == cursor) break;
            cursor = page.NextCursor;
        }

        return total;
    }

    private async Task<int> SyncBarcodesAsync(CancellationToken cancellationToken)
    {
        // Reads one page of barcodes from the saved cursor. A missing or failed response returns
        // zero and keeps the cursor.
        var cursor = await GetCursorAsync("barcodes", cancellationToken).ConfigureAwait(false);
        var page = await _client.GetBarcodesAsync(cursor, cancellationToken).ConfigureAwait(false);
        if (page == null || !page.Success) return 0;

        // The insert selects from md_product, so the count returned still includes barcodes that
        // found no product and were not written.
        var commands = page.Barcodes.Select(barcode => new DbCommand(
            @"-- Stratus names the product by ITS id; every lookup on this till joins on the till's own, which
-- stopped being the same number in migration 0007. A barcode whose product has not arrived yet is
-- skipped and comes again with the next page of changes - products are synced first.
INSERT INTO md_barcode (remote_id, product_id, barcode, removed, last_change)
SELECT @id, p.id, @barcode, @removed, @lastChange FROM md_product p WHERE p.remote_id = @productId
ON CONFLICT (remote_id) DO UPDATE SET
    product_id = excluded.product_id, barcode = excluded.barcode,
    removed = excluded.removed, last_change = excluded.last_change;",
            new Dictionary<string, object?>
            {
                ["id"] = barcode.Id, ["productId"] = barcode.ProductId, ["barcode"] = barcode.Barcode,
                ["removed"] = barcode.Removed, ["lastChange"] = barcode.LastChange
            })).ToList();

        await RunBatchAsync(commands, "barcodes", page.NextCursor, cancellationToken).ConfigureAwait(false);
        return page.Barcodes.Count;
    }

    private async Task<int> SyncUsersAsync(CancellationToken cancellationToken)
    {
        // Reads one page of users from the saved cursor. A missing or failed response returns zero
        // and keeps the cursor.
        var cursor = await GetCursorAsync("users", cancellationToken).ConfigureAwait(false);
        var page = await _client.GetUsersAsync(cursor, cancellationToken).ConfigureAwait(false);
        if (page == null || !page.Success) return 0;

        // An empty display name falls back to the username.
        var commands = page.Users.Select(user => new DbCommand(
            @"INSERT INTO md_user (remote_id, username, display_name, pin, is_supervisor, can_discount,
                     is_active, removed, last_change)
VALUES (@id, @username, @displayName, @pin, @supervisor, @canDiscount, @active, @removed, @lastChange)
ON CONFLICT (remote_id) DO UPDATE SET
    username = excluded.username, display_name = excluded.display_name, pin = excluded.pin,
    is_supervisor = excluded.is_supervisor, can_discount = excluded.can_discount,
    is_active = excluded.is_active, removed = excluded.removed, last_change = excluded.last_change;",
            new Dictionary<string, object?>
            {
                ["id"] = user.Id, ["username"] = user.Username,
                ["displayName"] = string.IsNullOrEmpty(user.DisplayName) ? user.Username : user.DisplayName,
                ["pin"] = user.Pin,
                ["supervisor"] = user.Supervisor, ["canDiscount"] = user.CanDiscount,
                ["active"] = user.Active, ["removed"] = user.Removed, ["lastChange"] = user.LastChange
            })).ToList();

        await RunBatchAsync(commands, "users", page.NextCursor, cancellationToken).ConfigureAwait(false);
        return page.Users.Count;
    }

    /// <summary>Invoiced customers. A phone or e-mail the back office leaves out keeps the till's own
    /// value.</summary>
    private async Task<int> SyncCustomersAsync(CancellationToken cancellationToken)
    {
        // Reads one page of customers from the saved cursor. A missing or failed response returns
        // zero and keeps the cursor.
        var cursor = await GetCursorAsync("customers", cancellationToken).ConfigureAwait(false);
        var page = await _client.GetCustomersAsync(cursor, cancellationToken).ConfigureAwait(false);
        if (page == null || !page.Success) return 0;

        var commands = new List<DbCommand>();
        foreach (var customer in page.Customers)
        {
            // The row id is the existing local id for this remote id, or a fresh version 7 GUID
            // for a new customer. The upsert conflicts on that id, so a known customer is updated
            // in place and keeps its local id. A GUID is generated for every customer, even when
            // it goes unused.
            commands.Add(new DbCommand(
                @"INSERT INTO customer (id, remote_id, code, name, edb, address, city, phone, email, is_vat_payer, origin,
                      removed, last_change, search_key)
SELECT IFNULL((SELECT id FROM customer WHERE remote_id = @remoteId), @newId),
       @remoteId, @code, @name, @edb, @address, @city, IFNULL(@phone, ''), IFNULL(@email, ''), @vatPayer,
       'Stratus', @removed, @lastChange, @searchKey
ON CONFLICT (id) DO UPDATE SET
    remote_id = excluded.remote_id, code = excluded.code, name = excluded.name,
    edb = excluded.edb, address = excluded.address, city = excluded.city,
    phone = CASE WHEN @phone IS NULL THEN customer.phone ELSE excluded.phone END,
    email = CASE WHEN @email IS NULL THEN customer.email ELSE excluded.email END,
    is_vat_payer = excluded.is_vat_payer, removed = excluded.removed,
    last_change = excluded.last_change, search_key = excluded.search_key;",
                new Dictionary<string, object?>
                {
                    ["newId"] = Guid.CreateVersion7(), ["remoteId"] = customer.Id,
                    ["code"] = customer.Code, ["name"] = customer.Name, ["edb"] = customer.Edb,
                    ["address"] = customer.Address, ["city"] = customer.City,
                    ["phone"] = customer.Phone, ["email"] = customer.Email,
                    ["vatPayer"] = customer.VatPayer, ["removed"] = customer.Removed,
                    ["lastChange"] = customer.LastChange,
                    ["searchKey"] = $"{customer.Name} {customer.Edb} {customer.Code}".ToLowerInvariant()
                }));
        }

        await RunBatchAsync(commands, "customers", page.NextCursor, cancellationToken).ConfigureAwait(false);
        return page.Customers.Count;
    }

    private async Task<int> SyncStockAsync(CancellationToken cancellationToken)
    {
        // Stock reads no cursor: the whole list comes each run and is written onto products by
        // remote id. Ids with no local product change nothing. Quantities are stored in
        // thousandths, e.g. "2.5" becomes 2500.
        var page = await _client.GetStockAsync(cancellationToken).ConfigureAwait(false);
        if (page == null || !page.Success) return 0;

        var commands = page.Stock.Select(item => new DbCommand(
            "UPDATE md_product SET stock_qty = @quantity WHERE remote_id = @id;",
            new Dictionary<string, object?> { ["quantity"] = Thousandths(item.Quantity), ["id"] = item.ProductId })).ToList();

        if (commands.Count > 0)
            await _bridge.ExecuteBatchAsync(commands, cancellationToken).ConfigureAwait(false);

        // An empty cursor is stored anyway so that sys_sync_cursor records the time of the last
        // successful stock sync and clears its error.
        await SetCursorAsync("stock", string.Empty, cancellationToken).ConfigureAwait(false);
        return page.Stock.Count;
    }

    /// <summary>Applies a page's rows, then remembers the next cursor.</summary>
    private async Task RunBatchAsync(List<DbCommand> commands, string entity, string? cursor, CancellationToken cancellationToken)
    {
        // An empty page skips the database but still stores the cursor.
        if (commands.Count > 0)
            await _bridge.ExecuteBatchAsync(commands, cancellationToken).ConfigureAwait(false);
        await SetCursorAsync(entity, cursor, cancellationToken).ConfigureAwait(false);
    }

    private async Task<string> GetCursorAsync(string entity, CancellationToken cancellationToken)
    {
        var result = await _bridge.QueryAsync(
            "SELECT cursor FROM sys_sync_cursor WHERE entity = @entity;",
            new Dictionary<string, object?> { ["entity"] = entity }, cancellationToken).ConfigureAwait(false);
        // When there is no row, or no value in it, the result is an empty string, which the fetch
        // methods pass as the starting cursor.
        return result.First?.GetString("cursor") ?? string.Empty;
    }

    /// <summary>
    /// Writing a cursor also records the local time as the last success and clears last_error. Each
    /// applied page therefore counts as a success for its entity.
    /// </summary>
    private Task SetCursorAsync(string entity, string? cursor, CancellationToken cancellationToken)
        => _bridge.ExecuteAsync(
            @"INSERT INTO sys_sync_cursor (entity, cursor, last_success_at, last_error)
VALUES (@entity, @cursor, @at, NULL)
ON CONFLICT (entity) DO UPDATE SET
    cursor = excluded.cursor, last_success_at = excluded.last_success_at, last_error = NULL;",
            new Dictionary<string, object?>
            {
                ["entity"] = entity, ["cursor"] = cursor, ["at"] = DateTime.Now
            }, cancellationToken);

    /// <summary>The settings key under which the group id of a group code is kept.</summary>
    private static string GroupCodeKey(string code) => "sync.groupCode." + code;

    /// <summary>
    /// Reads the group id that the group sync stored under GroupCodeKey. A blank code returns null
    /// without a query.
    /// </summary>
    private async Task<long?> GroupIdForCodeAsync(string? code, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        var result = await _bridge.QueryAsync(
            "SELECT value FROM sys_setting WHERE key = @key;",
            new Dictionary<string, object?> { ["key"] = GroupCodeKey(code) },
            cancellationToken).ConfigureAwait(false);
        return long.TryParse(result.First?.GetString("value"), out var id) ? id : null;
    }

    /// <summary>The VAT groups and their rates in hundredths, as saved from the config.</summary>
    private async Task<List<(string Group, int Rate)>> ReadVatGroupsAsync(CancellationToken cancellationToken)
    {
        var result = await _bridge.QueryAsync(
            "SELECT group_code, rate FROM md_vat_group ORDER BY group_code;", null, cancellationToken).ConfigureAwait(false);
        // A null code is read as A and a null rate as 0. Rows come sorted by code (A, B, G, V),
        // which decides the winner in VatGroupFor when two groups share a rate.
        return result.Rows.Select(r => (r.GetString("group_code") ?? "A", (int)(r.GetInt64("rate") ?? 0))).ToList();
    }

    /// <summary>The group carrying a rate: the first one other than G whose rate matches. When no group
    /// produces the rate, the product stays G.</summary>
    private static string VatGroupFor(string rate, List<(string Group, int Rate)> groups)
    {
        // Example with A=1800, B=500, V=1000 and G=0: "10" gives 1000 and returns V. "0" matches
        // only G, which is skipped, so G is returned by the fallback, as it is for an unmatched
        // "7".
        var hundredths = Hundredths(rate);
        foreach (var (group, groupRate) in groups)
            if (groupRate == hundredths && group != "G")
                return group;
        return "G";
    }

    /// <summary>
    /// Parses with the invariant culture and rounds half away from zero: "18" gives 1800, "5.005"
    /// gives 501 and "1,234.5" gives 123450. Null or unparsable text gives 0.
    /// </summary>
    private static long Hundredths(string? value)
    {
        return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed)
            ? (long)Math.Round(parsed * 100m, MidpointRounding.AwayFromZero)
            : 0;
    }

    /// <summary>
    /// Same rules with a scale of 1000: "0.0005" gives 1 and "abc" gives 0.
    /// </summary>
    private static long Thousandths(string? value)
    {
        return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed)
            ? (long)Math.Round(parsed * 1000m, MidpointRounding.AwayFromZero)
            : 0;
    }

    /// <summary>VAT group codes arrive in Cyrillic; the till stores them as Latin letters.</summary>
    private static string? LatinGroupCode(string? groupCode) => groupCode switch
    {
        "А" => "A",
        "Б" => "B",
        "В" => "V",
        "Г" => "G",
        _ => groupCode
    };
}

/// <summary>Result of one sync run; counts of rows received per entity.</summary>
public sealed class SyncReport
{
    /// <summary>
    /// Products sums every page of the run. Groups, barcodes, users and customers each cover a
    /// single page.
    /// </summary>
    public int Products { get; set; }
    public int Groups { get; set; }
    public int Barcodes { get; set; }
    public int Users { get; set; }
    public int Customers { get; set; }
    public int Stock { get; set; }
    public int Images { get; set; }
    public int PriceRules { get; set; }

    /// <summary>Kitchen stations synced.</summary>
    public int Stations { get; set; }

    /// <summary>
    /// Set only when the config fetch of a full run fails; all entity counts are then zero.
    /// </summary>
    public bool Failed { get; set; }
    public string Error { get; set; } = string.Empty;

    /// <summary>
    /// Images and Stations are not part of the total.
    /// </summary>
    public int Total => Products + Groups + Barcodes + Users + Customers + Stock + PriceRules;

    public override string ToString()
    {
        // A failed report prints only the error and no counts.
        if (Failed) return $"sync failed: {Error}";
        return $"products {Products}, groups {Groups}, barcodes {Barcodes}, users {Users}, customers {Customers}, " +
               $"stock {Stock}, images {Images}, happy hours {PriceRules}, stations {Stations}";
    }
}
