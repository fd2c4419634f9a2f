using System.Globalization;
using Microsoft.Extensions.Logging;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Erp;

/// <summary>
/// Pulls the master data the ERP keeps (groups, articles, barcodes, users, customers, and on request happy hours
/// and додатоци) and writes whatever came back into the local base.
///
/// <para><b>The cursor is per list, not one for the whole sync.</b> Each list is followed to its own end under
/// its own cursor, so a list that did not move costs a single empty page.</para>
/// </summary>
public sealed class ErpMasterDataSync
{
    public const int PageSize = 500;

    private const string CursorPrefix = "erp.";

    private readonly ErpClient _client;
    private readonly IDbBridge _bridge;
    private readonly ILogger<ErpMasterDataSync>? _log;
    private readonly Core.Application.HappyHour? _happyHour;

    public ErpMasterDataSync(ErpClient client, IDbBridge bridge, ILogger<ErpMasterDataSync>? log = null,
        Core.Application.HappyHour? happyHour = null)
    {
        _client = client;
        _bridge = bridge;
        _log = log;
        // Optional: when given, its in-memory list is reloaded after every pull of happy hours.
        _happyHour = happyHour;
    }

    /// <summary>
    /// Pulls the lists in <paramref name="parts"/> (null = all of them). Each is followed to its own end and
    /// committed page by page, so a pull that stops halfway keeps the pages already written and the next one
    /// resumes from the cursor after them.
    /// </summary>
    public async Task<ErpSyncReport> RunAsync(IReadOnlySet<string>? parts = null, bool withStock = false, CancellationToken cancellationToken = default,
        bool withPriceRules = false, bool withModifiers = false)
    {
        var report = new ErpSyncReport();

        // Groups go first so that the articles find their group by the ERP's id. Once a list fails, the lists
        // after it are skipped.
        report.Groups = await PullAsync<ErpGroup>("groups", WriteGroups).ConfigureAwait(false);
        report.Products = await PullAsync<ErpProduct>(
            "products", items => WriteProducts(items, withStock)).ConfigureAwait(false);
        report.Barcodes = await PullAsync<ErpBarcode>("barcodes", WriteBarcodes).ConfigureAwait(false);
        report.Users = await PullAsync<ErpUser>("users", WriteUsers).ConfigureAwait(false);
        report.Customers = await PullAsync<ErpCustomer>("customers", WriteCustomers).ConfigureAwait(false);

        // Happy hours are pulled only while the ERP owns them (see TakeOverPriceRulesAsync).
        if (await TakeOverPriceRulesAsync(withPriceRules, cancellationToken).ConfigureAwait(false))
        {
            report.PriceRules = await PullAsync<ErpPriceRule>("priceRules", WritePriceRules).ConfigureAwait(false);

            // The calculator holds its list in memory; reloading it lets the pulled hours apply without a restart.
            if (_happyHour is not null)
                await _happyHour.LoadAsync(cancellationToken).ConfigureAwait(false);
        }

        // Додатоци come as one set rather than in pages and replace the till's ones whole.
        if (await TakeOverModifiersAsync(withModifiers, cancellationToken).ConfigureAwait(false)
            && !report.Failed && Enabled("modifiers"))
        {
            var set = await _client.GetModifiersAsync(cancellationToken).ConfigureAwait(false);
            // On success the whole set is written at once; there is no cursor for the додатоци, so
            // every pull with the offer on rewrites them.
            if (set.Ok) report.Modifiers = await WriteModifiersAsync(set.Value!, cancellationToken).ConfigureAwait(false);
            else
            {
                report.Failed = true;
                report.Error = set.Message;
                _log?.LogWarning("ERP: modifiers not pulled: {Message}", set.Message);
            }
        }

        return report;

        // The lists asked for, all when no list was chosen.
        bool Enabled(string part) => parts is null || parts.Contains(part);

        // Follows one list to its own end, committing each page together with its cursor. Skipped when the list
        // was not asked for or an earlier list failed; a failed page marks the report failed and stops the list.
        // `write` builds the SQL for one page of the list.
        async Task<int> PullAsync<T>(string list, Func<IReadOnlyList<T>, List<DbCommand>> write)
        {
            // Once report.Failed is set, every later list returns 0 without a request, so the
            // order of the calls above decides which lists a failure skips.
            if (report.Failed || !Enabled(list)) return 0;

            int imported = 0;
            string cursor = await GetCursorAsync(list, cancellationToken).ConfigureAwait(false);
            // The 10,000-page cap bounds one run at 5,000,000 rows (10,000 × PageSize 500); a list
            // longer than that stops silently and resumes from its saved cursor on the next run.
            for (int page = 0; page < 10_000; page++)
            {
                // An empty cursor asks for the list from its start; GetCursorAsync returns it when
                // no cursor row exists or after ForgetCursorsAsync.
                var result = await _client.GetPageAsync<T>(list, cursor, PageSize, cancellationToken).ConfigureAwait(false);
                if (!result.Ok)
                {
                    report.Failed = true;
                    report.Error = result.Message;
                    _log?.LogWarning("ERP: {List} not pulled: {Message}", list, result.Message);
                    break;
                }

                // Data first, cursor in the same batch: the cursor is what says "up to here", so it must not run
                // ahead of the rows — and a crash between two separate steps would leave a cursor with no data.
                var commands = write(result.Value!.Items);

                // The cursor is saved even for an empty page, so a list that did not move still
                // rewrites its row and refreshes last_success_at.
                commands.Add(SetCursor(list, result.Value.Next));
                await _bridge.ExecuteBatchAsync(commands, cancellationToken).ConfigureAwait(false);
                imported += result.Value.Items.Count;

                // The list ends when the ERP has no more or its cursor did not move.
                if (!result.Value.More || result.Value.Next == cursor) break;
                cursor = result.Value.Next;
            }
            return imported;
        }
    }

    /// <summary>
    /// Who owns the додатоци. Offered, "erp" is stored under modifiers.owner and every pull replaces them
    /// wholesale; not offered, that key is removed and the till edits them again.
    /// </summary>
    private async Task<bool> TakeOverModifiersAsync(bool offered, CancellationToken cancellationToken)
    {
        var current = await _bridge.QueryAsync("SELECT value FROM sys_setting WHERE key = @key;",
            new Dictionary<string, object?> { ["key"] = "modifiers.owner" }, cancellationToken).ConfigureAwait(false);
        // A missing row, a NULL value or any value other than "erp" in any letter case counts as
        // not owned.
        bool owned = string.Equals(current.First?.GetString("value"), "erp", StringComparison.OrdinalIgnoreCase);

        if (!offered)
        {
            if (owned)
            {
                await _bridge.ExecuteAsync("DELETE FROM sys_setting WHERE key = @key;",
                    new Dictionary<string, object?> { ["key"] = "modifiers.owner" }, cancellationToken).ConfigureAwait(false);
                _log?.LogInformation("ERP: додатоци are no longer offered; the till edits them again");
            }
            return false;
        }

        // The key is written only on the change of owner, so the info message is logged once
        // rather than on every pull.
        if (!owned)
        {
            await _bridge.ExecuteAsync(
                "INSERT INTO sys_setting (key, value) VALUES (@key, @value) ON CONFLICT (key) DO UPDATE SET value = excluded.value;",
                new Dictionary<string, object?> { ["key"] = "modifiers.owner", ["value"] = "erp" }, cancellationToken).ConfigureAwait(false);
            _log?.LogInformation("ERP: the ERP owns the додатоци from now on; the till's own are replaced");
        }
        return true;
    }

    /// <summary>
    /// Replaces the modifier groups, their options and targets, and the combos wholesale, in one batch so a reader
    /// never sees a group without options. An option naming a product the till does not have is kept without it
    /// (logged); targets the till cannot map are skipped; a combo missing any of its products is dropped.
    /// Returns the number of groups written.
    /// </summary>
    private async Task<int> WriteModifiersAsync(ErpModifierSet set, CancellationToken cancellationToken)
    {
        // The ToDictionary calls throw on a duplicate erp_id, which would abort the whole modifier
        // write before anything is deleted.
        var products = await _bridge.QueryAsync(
            "SELECT id, erp_id, vat_group FROM md_product WHERE erp_id IS NOT NULL;", null, cancellationToken).ConfigureAwait(false);
        var productLocal = products.Rows.ToDictionary(
            r => r.GetString("erp_id")!,
            r => (Id: r.GetInt64("id")!.Value, Vat: r.GetString("vat_group") ?? string.Empty));
        var groups = await _bridge.QueryAsync(
            "SELECT id, erp_id FROM md_product_group WHERE erp_id IS NOT NULL;", null, cancellationToken).ConfigureAwait(false);
        var groupLocal = groups.Rows.ToDictionary(r => r.GetString("erp_id")!, r => r.GetInt64("id")!.Value);

        var commands = new List<DbCommand>
        {
            new("DELETE FROM zalmevex_modifier_target;"), new("DELETE FROM zalmevex_modifier_option;"),
            new("DELETE FROM zalmevex_modifier_group;"), new("DELETE FROM zalmevex_combo_item;"),
        };
        // Local ids restart at 1 on every write because the tables are emptied first in the same
        // batch; ids are dense over the groups and options actually written.
        long groupId = 0, optionId = 0;
        foreach (var group in set.Groups.Where(g => !string.IsNullOrWhiteSpace(g.Name)).OrderBy(g => g.Sort))
        {
            // An option with a negative PriceDelta is dropped, so a group can be left empty here
            // even when the ERP sent options for it.
            var options = group.Options.Where(o => !string.IsNullOrWhiteSpace(o.Name) && o.PriceDelta >= 0).ToList();
            if (options.Count == 0)
            {
                _log?.LogWarning("ERP: modifier group {Id} ignored - it has no usable options", group.Id);
                continue;
            }
            // A "variant" group is forced to exactly one choice (min 1, max 1); any other kind is
            // stored as "extra" with negative limits raised to 0.
            bool variant = string.Equals(group.Kind, "variant", StringComparison.OrdinalIgnoreCase);
            commands.Add(new DbCommand(
                "INSERT INTO zalmevex_modifier_group (id, name, kind, min_choices, max_choices, sort_order) "
                + "VALUES (@id, @name, @kind, @min, @max, @sort);",
                new Dictionary<string, object?>
                {
                    ["id"] = ++groupId, ["name"] = group.Name.Trim(),
                    ["kind"] = variant ? "variant" : "extra",
                    ["min"] = variant ? 1 : Math.Max(0, group.MinChoices),
                    ["max"] = variant ? 1 : Math.Max(0, group.MaxChoices),
                    ["sort"] = group.Sort,
                }));

            foreach (var option in options.OrderBy(o => o.Sort))
            {
                long? replacesProduct = null;
                if (!string.IsNullOrWhiteSpace(option.ProductId))
                {
                    if (productLocal.TryGetValue(option.ProductId, out var p))
                        replacesProduct = p.Id;
                    else
                        _log?.LogWarning("ERP: modifier option {Id} names product {Product} the till does not have; sold as the parent",
                            option.Id, option.ProductId);
                }
                commands.Add(new DbCommand(
                    "INSERT INTO zalmevex_modifier_option (id, group_id, name, price_delta_minor, product_id, sort_order) "
                    + "VALUES (@id, @group, @name, @delta, @product, @sort);",
                    new Dictionary<string, object?>
                    {
                        ["id"] = ++optionId, ["group"] = groupId, ["name"] = option.Name.Trim(),
                        ["delta"] = option.PriceDelta, ["product"] = replacesProduct, ["sort"] = option.Sort,
                    }));
            }

            // Targets the till cannot map are dropped by the ContainsKey filter before the lookup,
            // so the indexer below never throws; Distinct keeps one row per target.
            foreach (var erpGroup in group.GroupIds.Where(groupLocal.ContainsKey).Distinct())
                commands.Add(new DbCommand(
                    "INSERT OR IGNORE INTO zalmevex_modifier_target (group_id, kind, object_id) VALUES (@group, 'g', @object);",
                    new Dictionary<string, object?> { ["group"] = groupId, ["object"] = groupLocal[erpGroup] }));
            foreach (var erpProduct in group.ProductIds.Where(productLocal.ContainsKey).Distinct())
                commands.Add(new DbCommand(
                    "INSERT OR IGNORE INTO zalmevex_modifier_target (group_id, kind, object_id) VALUES (@group, 'p', @object);",
                    new Dictionary<string, object?> { ["group"] = groupId, ["object"] = productLocal[erpProduct].Id }));
        }

        // Combo lines are grouped by their parent product, so each group is one combo and is kept
        // or dropped as a whole.
        foreach (var combo in set.Combos.GroupBy(c => c.ProductId))
        {
            if (!productLocal.TryGetValue(combo.Key, out var parent)
                || combo.Any(c => !productLocal.ContainsKey(c.ComponentProductId)))
            {
                _log?.LogWarning("ERP: combo {Id} ignored - the till does not have it or one of its parts", combo.Key);
                continue;
            }
            // A combo whose parts carry more than one VAT group is ignored without breaking the menus of the same pull.
            var vats = combo.Select(c => productLocal[c.ComponentProductId].Vat).Append(parent.Vat).Distinct().ToList();
            if (vats.Count > 1)
            {
                _log?.LogWarning("ERP: combo {Id} ignored - its parts carry more than one VAT group", combo.Key);
                continue;
            }
            int line = 0;
            // A component listed twice is written once, with the quantity of its first line.
            foreach (var component in combo.GroupBy(c => c.ComponentProductId).Select(g => g.First()))
                commands.Add(new DbCommand(
                    "INSERT INTO zalmevex_combo_item (product_id, component_product_id, quantity, sort_order) "
                    + "VALUES (@product, @component, @qty, @sort);",
                    new Dictionary<string, object?>
                    {
                        ["product"] = parent.Id, ["component"] = productLocal[component.ComponentProductId].Id,
                        ["qty"] = component.Quantity > 0 ? component.Quantity : 1000, ["sort"] = line++,
                    }));
        }
        await _bridge.ExecuteBatchAsync(commands, cancellationToken).ConfigureAwait(false);
        // The count is the number of groups written, not received; ignored groups are not counted.
        return (int)groupId;
    }

    /// <summary>
    /// Forgets every ERP cursor, so the next pull re-reads every list from the start. Rows are matched by their
    /// ERP id, so nothing is duplicated.
    /// </summary>
    public Task ForgetCursorsAsync(CancellationToken cancellationToken = default) =>
        _bridge.ExecuteAsync(
            $"DELETE FROM sys_sync_cursor WHERE entity LIKE '{CursorPrefix}%';",
            null, cancellationToken);

    /// <summary>
    /// Who owns the happy hours, applied before the pull. Offered, the ERP's list is the whole truth: the till's own
    /// hours are erased, "erp" is stored under priceRules.owner and the priceRules cursor is forgotten. Not offered,
    /// that key is removed and the till edits its hours again.
    /// </summary>
    private async Task<bool> TakeOverPriceRulesAsync(bool offered, CancellationToken cancellationToken)
    {
        var current = await _bridge.QueryAsync("SELECT value FROM sys_setting WHERE key = @key;",
            new Dictionary<string, object?> { ["key"] = "priceRules.owner" }, cancellationToken).ConfigureAwait(false);
        bool owned = string.Equals(current.First?.GetString("value"), "erp",
            StringComparison.OrdinalIgnoreCase);

        if (!offered)
        {
            if (owned)
            {
                await _bridge.ExecuteAsync("DELETE FROM sys_setting WHERE key = @key;",
                    new Dictionary<string, object?> { ["key"] = "priceRules.owner" }, cancellationToken).ConfigureAwait(false);
                _log?.LogInformation("ERP: happy hours are no longer offered; the till edits them again");
            }
            return false;
        }
        if (!owned)
        {
            // The till's own hours are erased rather than kept: leaving them active beside the ERP's list would
            // sell a discount the ERP does not know about.
            await _bridge.ExecuteBatchAsync(new[]
            {
                new DbCommand("DELETE FROM zalmevex_price_rule_item WHERE rule_id IN "
                    + "(SELECT id FROM zalmevex_price_rule WHERE erp_id IS NULL);"),
                new DbCommand("DELETE FROM zalmevex_price_rule WHERE erp_id IS NULL;"),
                new DbCommand(
                    "INSERT INTO sys_setting (key, value) VALUES (@key, @value) "
                    + "ON CONFLICT (key) DO UPDATE SET value = excluded.value;",
                    new Dictionary<string, object?> { ["key"] = "priceRules.owner", ["value"] = "erp" }),
                // Forgotten so that the next pull reads the ERP's list whole rather than only what changed since
                // an earlier one.
                new DbCommand("DELETE FROM sys_sync_cursor WHERE entity = 'erp.priceRules';"),
            }, cancellationToken).ConfigureAwait(false);
            _log?.LogInformation("ERP: the ERP owns the happy hours from now on; the till's own were replaced");
        }
        return true;
    }

    /// <summary>HH:mm → minutes since midnight, or -1 for a text the clock cannot read (so not stored at all).</summary>
    private static int Minutes(string? text) =>
        TimeOnly.TryParseExact(text?.Trim(), new[] { "H:mm", "HH:mm" }, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var t)
            ? t.Hour * 60 + t.Minute
            : -1;

    private static readonly string[] DayNames =
        { "mon", "tue", "wed", "thu", "fri", "sat", "sun" };

    private List<DbCommand> WritePriceRules(IReadOnlyList<ErpPriceRule> rules)
    {
        var commands = new List<DbCommand>();
        foreach (var rule in rules.Where(r => !string.IsNullOrWhiteSpace(r.Id)))
        {
            // Bit i stands for DayNames[i], Monday being bit 0: "mon" and "sun" give 1 | 64 = 65.
            // Unknown names are dropped, not rejected.
            int days = rule.Days
                .Select(d => Array.IndexOf(DayNames, (d ?? string.Empty).Trim().ToLowerInvariant()))
                .Where(i => i >= 0)
                .Aggregate(0, (bits, i) => bits | (1 << i));
            int from = Minutes(rule.From), to = Minutes(rule.To);
            // from == to is rejected because such a window is empty; from greater than to is
            // allowed, for an hour that runs past midnight. The percent must lie strictly between
            // 0 and 10000.
            if (days == 0 || from < 0 || to < 0 || from == to || rule.Percent <= 0 || rule.Percent >= 10000)
            {
                _log?.LogWarning("ERP: happy hour {Id} ignored - days, times or percent are not usable", rule.Id);
                continue;
            }

            // Keyed on erp_id through the partial unique index, so a rule edited on the ERP arrives as the same
            // row rather than a second copy beside it.
            commands.Add(new DbCommand(
                "INSERT INTO zalmevex_price_rule (id, name, percent, days, from_minute, to_minute, is_active, erp_id)\r\n"
                + "VALUES (@id, @name, @percent, @days, @from, @to, @active, @erp)\r\n"
                + "ON CONFLICT (erp_id) WHERE erp_id IS NOT NULL DO UPDATE\r\n"
                + "   SET name = excluded.name, percent = excluded.percent, days = excluded.days,\r\n"
                + "       from_minute = excluded.from_minute, to_minute = excluded.to_minute,\r\n"
                + "       is_active = excluded.is_active, version = zalmevex_price_rule.version + 1;",
                new Dictionary<string, object?>
                {
                    ["id"] = Guid.CreateVersion7(), ["name"] = rule.Name.Trim(), ["percent"] = rule.Percent,
                    ["days"] = days, ["from"] = from, ["to"] = to, ["active"] = rule.Active,
                    ["erp"] = rule.Id,
                }));

            // The rule's items are replaced whole on every pull, so a group or product the ERP dropped from the
            // rule does not linger.
            commands.Add(new DbCommand(
                "DELETE FROM zalmevex_price_rule_item WHERE rule_id = (SELECT id FROM zalmevex_price_rule WHERE erp_id = @erp);",
                new Dictionary<string, object?> { ["erp"] = rule.Id }));
            // The item rows look up the rule id by erp_id inside the batch, so they must come
            // after the upsert above.
            commands.AddRange(rule.GroupIds
                .Where(g => !string.IsNullOrWhiteSpace(g)).Distinct()
                .Select(g => new DbCommand(
                    "INSERT INTO zalmevex_price_rule_item (rule_id, erp_group_id) SELECT id, @group FROM zalmevex_price_rule WHERE erp_id = @erp;",
                    new Dictionary<string, object?> { ["erp"] = rule.Id, ["group"] = g })));
            commands.AddRange(rule.ProductIds
                .Where(p => !string.IsNullOrWhiteSpace(p)).Distinct()
                .Select(p => new DbCommand(
                    "INSERT INTO zalmevex_price_rule_item (rule_id, erp_product_id) SELECT id, @product FROM zalmevex_price_rule WHERE erp_id = @erp;",
                    new Dictionary<string, object?> { ["erp"] = rule.Id, ["product"] = p })));
        }
        return commands;
    }

    /// <summary>
    /// Writes the groups as the ERP keeps them. An inactive group is kept and marked removed rather than deleted,
    /// so its articles keep their group, and it is offered again once the ERP switches it back on.
    /// </summary>
    private static List<DbCommand> WriteGroups(IReadOnlyList<ErpGroup> groups) =>
        groups.Where(g => !string.IsNullOrWhiteSpace(g.Id)).Select(group => new DbCommand(
            "INSERT INTO md_product_group (erp_id, name, short_name, color, sort_order, show_in_sale, removed, last_change)\r\n"
            + "VALUES (@erpId, @name, @name, @color, @sort, @showInSale, @removed, @now)\r\n"
            + "ON CONFLICT (erp_id) DO UPDATE SET\r\n"
            + "    name = excluded.name, short_name = excluded.short_name, color = excluded.color,\r\n"
            + "    sort_order = excluded.sort_order, show_in_sale = excluded.show_in_sale,\r\n"
            + "    removed = excluded.removed, last_change = excluded.last_change;",
            new Dictionary<string, object?>
            {
                ["erpId"] = group.Id, ["name"] = group.Name, ["color"] = Blank(group.Color),
                ["sort"] = group.Sort, ["showInSale"] = group.ShowInSale, ["removed"] = !group.Active, ["now"] = Now,
            })).ToList();

    private static List<DbCommand> WriteProducts(IReadOnlyList<ErpProduct> products, bool withStock)
    {
        // A product is skipped when ErpVat does not know its VAT group, and any barcode for it is
        // then skipped too.
        return products.Where(p => !string.IsNullOrWhiteSpace(p.Id) && ErpVat.IsKnown(p.VatGroup))
            .Select(product => new DbCommand(
            "-- The button colour is set when the product first arrives and left alone after: from then on it\r\n"
            + "-- belongs to „Боја и слика на копчето“ on the till, and a price change must not undo it.\r\n"
            + "INSERT INTO md_product (erp_id, code, name, short_name, group_id, uom, price_with_vat, vat_rate,\r\n"
            + "                        vat_group, made_in_mk, button_color, stock_qty, removed, search_key, last_change)\r\n"
            + "VALUES (@erpId, @code, @name, @shortName,\r\n"
            + "        (SELECT g.id FROM md_product_group g WHERE g.erp_id = @groupId),\r\n"
            + "        @uom, @price, @vatRate, @vatGroup, @madeInMk, @color, IFNULL(@stock, 0), @removed,\r\n"
            + "        @searchKey, @now)\r\n"
            + "ON CONFLICT (erp_id) DO UPDATE SET\r\n"
            + "    code = excluded.code, name = excluded.name, short_name = excluded.short_name,\r\n"
            + "    group_id = excluded.group_id, uom = excluded.uom, price_with_vat = excluded.price_with_vat,\r\n"
            + "    vat_rate = excluded.vat_rate, vat_group = excluded.vat_group, made_in_mk = excluded.made_in_mk,\r\n"
            + "    stock_qty = CASE WHEN @stock IS NULL THEN md_product.stock_qty ELSE excluded.stock_qty END,\r\n"
            + "    removed = excluded.removed, search_key = excluded.search_key, last_change = excluded.last_change;",
            new Dictionary<string, object?>
            {
                ["erpId"] = product.Id, ["code"] = string.IsNullOrWhiteSpace(product.Code) ? product.Id : product.Code,
                ["name"] = product.Name, ["shortName"] = string.IsNullOrWhiteSpace(product.ShortName) ? product.Name : product.ShortName,
                ["groupId"] = Blank(product.GroupId),
                ["uom"] = product.Uom, ["price"] = product.Price,
                // VAT goes through ErpVat only; a product whose VAT group it does not know is not written at all.
                ["vatRate"] = ErpVat.RateOf(product.VatGroup), ["vatGroup"] = ErpVat.Normalize(product.VatGroup),
                ["madeInMk"] = product.MadeInMk, ["color"] = Blank(product.Color),
                ["stock"] = withStock ? product.Stock : null,
                ["removed"] = !product.Active,
                ["searchKey"] = $"{product.Code} {product.Name} {product.ShortName}".ToLowerInvariant(),
                ["now"] = Now,
            })).ToList();
    }

    /// <summary>
    /// The barcode itself serves as its ERP id. A barcode whose product is not in the local base is skipped.
    /// </summary>
    private static List<DbCommand> WriteBarcodes(IReadOnlyList<ErpBarcode> barcodes)
    {
        return barcodes.Where(b => !string.IsNullOrWhiteSpace(b.Barcode))
            .Select(barcode => new DbCommand(
            "-- A barcode whose product has not arrived is skipped; products are pulled first, so this only\r\n"
            + "-- happens for a product the ERP never sent, and the barcode comes again with its next change.\r\n"
            + "INSERT INTO md_barcode (erp_id, product_id, barcode, removed, last_change)\r\n"
            + "SELECT @barcode, p.id, @barcode, @removed, @now FROM md_product p WHERE p.erp_id = @productId\r\n"
            + "ON CONFLICT (erp_id) DO UPDATE SET\r\n"
            + "    product_id = excluded.product_id, removed = excluded.removed, last_change = excluded.last_change;",
            new Dictionary<string, object?>
            {
                ["barcode"] = barcode.Barcode.Trim(), ["productId"] = barcode.ProductId,
                ["removed"] = !barcode.Active, ["now"] = Now,
            })).ToList();
    }

    /// <summary>
    /// The display name serves as the user name too, the ERP id standing in when there is none. An inactive user
    /// is kept and marked removed.
    /// </summary>
    private static List<DbCommand> WriteUsers(IReadOnlyList<ErpUser> users)
    {
        return users.Where(u => !string.IsNullOrWhiteSpace(u.Id)).Select(user => new DbCommand(
            "INSERT INTO md_user (erp_id, username, display_name, pin, is_supervisor, can_discount, is_active,\r\n"
            + "                     removed, last_change)\r\n"
            + "VALUES (@erpId, @name, @name, @pin, @supervisor, @canDiscount, @active, @removed, @now)\r\n"
            + "ON CONFLICT (erp_id) DO UPDATE SET\r\n"
            + "    username = excluded.username, display_name = excluded.display_name, pin = excluded.pin,\r\n"
            + "    is_supervisor = excluded.is_supervisor, can_discount = excluded.can_discount,\r\n"
            + "    is_active = excluded.is_active, removed = excluded.removed, last_change = excluded.last_change;",
            new Dictionary<string, object?>
            {
                ["erpId"] = user.Id, ["name"] = string.IsNullOrWhiteSpace(user.DisplayName) ? user.Id : user.DisplayName,
                ["pin"] = user.Pin, ["supervisor"] = user.Supervisor, ["canDiscount"] = user.CanDiscount,
                ["active"] = user.Active, ["removed"] = !user.Active, ["now"] = Now,
            })).ToList();
    }

    /// <summary>
    /// A customer already carrying this erp_id is matched by it and updated in place; any other arrives as a new
    /// row with a new id. The ERP id doubles as the customer's code.
    /// </summary>
    private static List<DbCommand> WriteCustomers(IReadOnlyList<ErpCustomer> customers)
    {
        return customers.Where(c => !string.IsNullOrWhiteSpace(c.Id)).Select(customer => new DbCommand(
            "-- A customer the till made itself and the ERP accepted already has this erp_id, and is updated in\r\n"
            + "-- place; one the ERP made arrives as a new row.\r\n"
            + "INSERT INTO customer (id, erp_id, code, name, edb, address, city, origin, removed, last_change, search_key)\r\n"
            + "SELECT IFNULL((SELECT id FROM customer WHERE erp_id = @erpId), @newId),\r\n"
            + "       @erpId, @erpId, @name, @edb, @address, @city, 'Erp', @removed, @now, @searchKey\r\n"
            + "ON CONFLICT (id) DO UPDATE SET\r\n"
            + "    erp_id = excluded.erp_id, code = excluded.code, name = excluded.name, edb = excluded.edb,\r\n"
            + "    address = excluded.address, city = excluded.city, removed = excluded.removed,\r\n"
            + "    last_change = excluded.last_change, search_key = excluded.search_key;",
            new Dictionary<string, object?>
            {
                ["erpId"] = customer.Id, ["newId"] = Guid.CreateVersion7().ToString(),
                ["name"] = customer.Name, ["edb"] = customer.Edb, ["address"] = customer.Address,
                ["city"] = customer.City, ["removed"] = !customer.Active, ["now"] = Now,
                ["searchKey"] = $"{customer.Name} {customer.Edb} {customer.Id}".ToLowerInvariant(),
            })).ToList();
    }

    private async Task<string> GetCursorAsync(string list, CancellationToken cancellationToken)
    {
        var rows = await _bridge.QueryAsync(
            "SELECT cursor FROM sys_sync_cursor WHERE entity = @entity;",
            new Dictionary<string, object?> { ["entity"] = CursorPrefix + list }, cancellationToken).ConfigureAwait(false);
        // A missing row gives the empty cursor, which reads the list from the start.
        return rows.First?.GetString("cursor") ?? string.Empty;
    }

    private static DbCommand SetCursor(string list, string cursor) => new(
        "INSERT INTO sys_sync_cursor (entity, cursor, last_success_at, last_error)\r\n"
        + "VALUES (@entity, @cursor, @at, NULL)\r\n"
        + "ON CONFLICT (entity) DO UPDATE SET\r\n"
        + "    cursor = excluded.cursor, last_success_at = excluded.last_success_at, last_error = NULL;",
        new Dictionary<string, object?>
        {
            ["entity"] = CursorPrefix + list, ["cursor"] = cursor ?? string.Empty, ["at"] = DateTime.Now,
        });

    /// <summary>
    /// The timestamp is local time as fourteen digits, for example 20240105134500 for 13:45:00 on
    /// that day.
    /// </summary>
    private static string Now => DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);

    /// <summary>Blank text becomes NULL; anything else is trimmed.</summary>
    private static string? Blank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
