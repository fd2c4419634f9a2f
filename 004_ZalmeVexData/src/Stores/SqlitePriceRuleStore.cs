/*
 * Persists price rules in SQLite through the injected IDbBridge and rebuilds them on read.
 * GetAllAsync runs two queries, one for rule rows and one for item rows whose group and product
 * ids are resolved by COALESCE, then joins the two in memory by rule id. SaveAsync assigns an id
 * when the rule has none and sends a single batch that upserts the rule and replaces all of its
 * items. DeleteAsync batches the removal of the items and then of the rule.
 */
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Data.Stores;

/// <summary>
/// الخزن الدائم لقواعد التسعير بالأيام والأوقات. القواعد تُخزَّن في جدول
/// <c>zalmevex_price_rule</c> مع بنودها (المجموعات والمنتجات) ضمن <c>zalmevex_price_rule_item</c>.
/// </summary>
/// <remarks>
/// بند القاعدة يُحلّ إلى المعرّف المحلي <c>group_id</c>/<c>product_id</c> إن وُجد، وإلا عبر
/// المفتاح المصدري <c>remote_id</c> ثم <c>erp_id</c>: هذا ما تفعله مصفوفة COALESCE أدناه.
/// </remarks>
public sealed class SqlitePriceRuleStore : IPriceRuleStore
{
    private readonly IDbBridge _bridge;
    /// <summary>
    /// Supplies the id for a rule whose Id is Guid.Empty when it is saved.
    /// </summary>
    private readonly IIdGenerator _ids;

    public SqlitePriceRuleStore(IDbBridge bridge, IIdGenerator ids)
    {
        _bridge = bridge;
        _ids = ids;
    }

    public async Task<IReadOnlyList<PriceRule>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        var rules = await _bridge.QueryAsync(
            "SELECT id, name, percent, days, from_minute, to_minute, is_active FROM zalmevex_price_rule ORDER BY name;",
            cancellationToken: cancellationToken).ConfigureAwait(false);
        // البنود تُحلّ إلى المعرّف المحلي، وإلا عبر remote_id ثم erp_id.
        var items = await _bridge.QueryAsync(
            """
            SELECT i.rule_id,
                   COALESCE(i.group_id,
                            (SELECT g.id FROM md_product_group g WHERE g.remote_id = i.remote_group_id),
                            (SELECT g.id FROM md_product_group g WHERE g.erp_id = i.erp_group_id)) AS group_id,
                   COALESCE(i.product_id,
                            (SELECT p.id FROM md_product p WHERE p.remote_id = i.remote_product_id),
                            (SELECT p.id FROM md_product p WHERE p.erp_id = i.erp_product_id)) AS product_id
              FROM zalmevex_price_rule_item i;
            """,
            cancellationToken: cancellationToken).ConfigureAwait(false);
        // When COALESCE finds no local id, the item row comes back with a null column and is
        // dropped here, so an unresolved remote or ERP reference is left out of the rule. Each
        // lookup reads only its own column, so an item row that carries a group and a product
        // feeds both lookups.
        var groups = items.Rows.Where(r => r.GetGuid("rule_id") != Guid.Empty && r.GetInt64("group_id") is not null)
            .ToLookup(r => r.GetGuid("rule_id") ?? Guid.Empty, r => r.GetInt64("group_id")!.Value);
        var products = items.Rows.Where(r => r.GetGuid("rule_id") != Guid.Empty && r.GetInt64("product_id") is not null)
            .ToLookup(r => r.GetGuid("rule_id") ?? Guid.Empty, r => r.GetInt64("product_id")!.Value);
        // Rules come back sorted by name. Indexing a lookup with an id that has no items yields an
        // empty sequence, so such a rule gets empty group and product lists rather than null.
        return [.. rules.Rows.Select(r =>
        {
            var id = r.GetGuid("id") ?? Guid.Empty;
            // Minutes since midnight become TimeOnly: from_minute 570 gives 09:30. A stored value
            // of 1440 or more would make TimeOnly.FromTimeSpan throw, so these columns must stay
            // within 0 to 1439. Null numeric columns default to zero.
            return new PriceRule(
                id,
                r.GetString("name") ?? string.Empty,
                new Percent(r.GetInt32("percent") ?? 0),
                (RuleDays)(r.GetInt32("days") ?? 0),
                TimeOnly.FromTimeSpan(TimeSpan.FromMinutes(r.GetInt32("from_minute") ?? 0)),
                TimeOnly.FromTimeSpan(TimeSpan.FromMinutes(r.GetInt32("to_minute") ?? 0)),
                r.GetBoolean("is_active"),
                [.. groups[id]],
                [.. products[id]]);
        })];
    }

    public async Task<PriceRule> SaveAsync(PriceRule rule, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(rule);
        // An empty id marks a new rule and gets a fresh id. The caller receives that id back, so
        // saving the returned record again updates the same row. On an existing id the upsert
        // below raises version by one on each save.
        var stored = rule with { Id = rule.Id == Guid.Empty ? _ids.NewId() : rule.Id };
        // Upsert آمن للإعادة: UPSERT الرئيسي ← حذف البنود القديمة ← إدراج البنود من جديد.
        var commands = new List<DbCommand>
        {
            new(
                """
                INSERT INTO zalmevex_price_rule (id, name, percent, days, from_minute, to_minute, is_active)
                VALUES (@id, @name, @percent, @days, @from, @to, @active)
                ON CONFLICT (id) DO UPDATE
                   SET name = excluded.name, percent = excluded.percent, days = excluded.days,
                       from_minute = excluded.from_minute, to_minute = excluded.to_minute,
                       is_active = excluded.is_active, version = zalmevex_price_rule.version + 1;
                """,
                new Dictionary<string, object?>
                {
                    ["id"] = stored.Id,
                    ["name"] = stored.Name.Trim(),
                    ["percent"] = stored.Percent.Hundredths,
                    ["days"] = (int)stored.Days,
                    ["from"] = (int)stored.From.ToTimeSpan().TotalMinutes,
                    ["to"] = (int)stored.To.ToTimeSpan().TotalMinutes,
                    ["active"] = stored.IsActive,
                }),
            new DbCommand("DELETE FROM zalmevex_price_rule_item WHERE rule_id = @id;",
                new Dictionary<string, object?> { ["id"] = stored.Id }),
        };
        // Items are rewritten rather than compared. The delete above clears every old row for the
        // id, then one insert follows for each distinct group and each distinct product, so group
        // ids [3, 3, 5] store two rows.
        commands.AddRange(stored.GroupIds.Distinct().Select(g => new DbCommand(
            "INSERT INTO zalmevex_price_rule_item (rule_id, group_id) VALUES (@id, @group);",
            new Dictionary<string, object?> { ["id"] = stored.Id, ["group"] = g })));
        commands.AddRange(stored.ProductIds.Distinct().Select(p => new DbCommand(
            "INSERT INTO zalmevex_price_rule_item (rule_id, product_id) VALUES (@id, @product);",
            new Dictionary<string, object?> { ["id"] = stored.Id, ["product"] = p })));
        // Every command goes in one ExecuteBatchAsync call in the order it was built: upsert, then
        // delete, then inserts. If the delete ran after the inserts, it would wipe the new items.
        await _bridge.ExecuteBatchAsync(commands, cancellationToken).ConfigureAwait(false);
        // The database column holds the trimmed name, while the returned record keeps Name exactly
        // as it was passed.
        return stored;
    }

    /// <summary>
    /// Item rows are removed before the rule row so that no item is left pointing at a missing
    /// rule. An unknown id deletes nothing.
    /// </summary>
    public Task DeleteAsync(Guid ruleId, CancellationToken cancellationToken = default)
        => _bridge.ExecuteBatchAsync(new[]
        {
            new DbCommand("DELETE FROM zalmevex_price_rule_item WHERE rule_id = @id;",
                new Dictionary<string, object?> { ["id"] = ruleId }),
            new DbCommand("DELETE FROM zalmevex_price_rule WHERE id = @id;",
                new Dictionary<string, object?> { ["id"] = ruleId }),
        }, cancellationToken);
}
