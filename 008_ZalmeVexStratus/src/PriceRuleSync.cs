/*
 * Keeps this till's price rules in step with Stratus, with all sync state kept in the database
 * rather than in fields. RunAsync reads the owner setting in sys_setting. If Stratus does not own
 * the rules yet, OfferAsync uploads the local ones, deletes them, records Stratus as owner and
 * blanks the cursor. RunAsync then pulls pages from the cursor stored in sys_sync_cursor. Each
 * page becomes one batch of rule upserts or deletes, with the new cursor written last. When
 * anything changed, the optional HappyHour is reloaded so it sees the new rows.
 */
using Microsoft.Extensions.Logging;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Stratus;

/// <summary>
/// Happy hours, pulled from Stratus. Before the first pull the till offers its own
/// rules once (the upload that Stratus answers with <c>{ Success, Taken }</c>); from
/// then on Stratus owns them. Items ride along inside each rule, and a rule Stratus
/// removed is removed here too.
/// </summary>
public sealed class PriceRuleSync(StratusClient client, IDbBridge bridge, IIdGenerator ids, HappyHour? happyHour = null, ILogger<PriceRuleSync>? log = null)
{
    /// <summary>
    /// Key of this class's row in sys_sync_cursor, shared by GetCursorAsync and SetCursor.
    /// </summary>
    public const string Entity = "pricerules";

    /// <summary>
    /// Offers the till's rules if Stratus does not own them yet, then pulls page
    /// by page. Returns how many rules the pages carried.
    /// </summary>
    public async Task<int> RunAsync(CancellationToken cancellationToken = default)
    {
        // The offer runs only when the owner setting is not Stratus. If the offer fails, nothing
        // is pulled and the setting stays unchanged, so the next run offers again.
        if (!await IsOwnedByStratusAsync(cancellationToken).ConfigureAwait(false)
            && !await OfferAsync(cancellationToken).ConfigureAwait(false))
        {
            return 0;
        }

        var changed = 0;
        while (true)
        {
            // Re-read from the database on each turn, because the previous turn's batch stored the
            // next cursor there.
            var cursor = await GetCursorAsync(cancellationToken).ConfigureAwait(false);
            var page = await client.GetPriceRulesAsync(cursor, cancellationToken).ConfigureAwait(false);
            // A null or unsuccessful page stops the loop but keeps the count from earlier pages.
            // The cursor stays where the last executed batch left it, so the next run resumes
            // there.
            if (page is null || !page.Success)
            {
                break;
            }

            var commands = new List<DbCommand>();
            foreach (var rule in page.Rules)
            {
                commands.AddRange(await CommandsForAsync(rule, cancellationToken).ConfigureAwait(false));
            }
            // The cursor write is appended after the rule commands, so it goes to the bridge in
            // the same ExecuteBatchAsync call as the rows it covers.
            commands.Add(SetCursor(page.NextCursor));
            await bridge.ExecuteBatchAsync(commands, cancellationToken).ConfigureAwait(false);
            // Counts the rules carried, removals included. For example, a page with three updates
            // and one removal adds 4.
            changed += page.Rules.Count;

            // A page that does not move the cursor ends the pull rather than spinning.
            if (!page.HasMore || page.NextCursor == cursor)
            {
                break;
            }
        }

        // Pages that carried no rules leave HappyHour as it is.
        if (changed > 0 && happyHour is not null)
        {
            await happyHour.LoadAsync(cancellationToken).ConfigureAwait(false);
        }
        return changed;
    }

    /// <summary>
    /// Who owns the rules, as recorded on this till: true once the owner setting
    /// names Stratus.
    /// </summary>
    public async Task<bool> IsOwnedByStratusAsync(CancellationToken cancellationToken = default)
    {
        // With no setting row, First is null and the value becomes null. That compares unequal to
        // "stratus", so a missing setting means the till still owns its rules.
        var setting = (await bridge.QueryAsync(
                "SELECT value FROM sys_setting WHERE key = @key;",
                new Dictionary<string, object?> { ["key"] = "priceRules.owner" }, cancellationToken)
            .ConfigureAwait(false)).First?.GetString("value");
        // Compared ignoring case, so "Stratus" or "STRATUS" also counts as owned.
        return string.Equals(setting, "stratus", StringComparison.OrdinalIgnoreCase);
    }

    private async Task<bool> OfferAsync(CancellationToken cancellationToken)
    {
        var own = await OwnRulesAsync(cancellationToken).ConfigureAwait(false);
        var answer = await client.OfferPriceRulesAsync(own, cancellationToken).ConfigureAwait(false);
        // A null answer or one without Success returns false before anything local is changed.
        if (answer?.Success != true)
            return false;
        // A Taken that is false or null is logged as not taken. Either way the local rules are
        // deleted below.
        if (answer.Taken != true)
        {
            log?.LogInformation("Happy hours: Stratus owns them from now on; this till's {Count} rules were not taken (the store had its own)", own.Count);
        }
        else
        {
            log?.LogInformation("Happy hours: Stratus took this till's {Count} rules; it owns them from now on", own.Count);
        }

        // Item rows are deleted before their parent rules, and only rows without a remote_id go.
        // Writing the owner setting here means later runs skip the offer.
        var commands = new List<DbCommand>
        {
            new("DELETE FROM zalmevex_price_rule_item WHERE rule_id IN (SELECT id FROM zalmevex_price_rule WHERE remote_id IS NULL);"),
            new("DELETE FROM zalmevex_price_rule WHERE remote_id IS NULL;"),
            new("INSERT INTO sys_setting (key, value) VALUES (@key, @value)\nON CONFLICT (key) DO UPDATE SET value = excluded.value;",
                new Dictionary<string, object?> { ["key"] = "priceRules.owner", ["value"] = "stratus" }),
            SetCursor(string.Empty), // pull Stratus's rules from the start
        };
        // Runs before the reload so HappyHour no longer sees the deleted local rules.
        await bridge.ExecuteBatchAsync(commands, cancellationToken).ConfigureAwait(false);
        if (happyHour is not null)
        {
            await happyHour.LoadAsync(cancellationToken).ConfigureAwait(false);
        }
        return true;
    }

    /// <summary>The till's own rules, with the remote ids of the groups and products they name.</summary>
    private async Task<List<StratusPriceRule>> OwnRulesAsync(CancellationToken cancellationToken)
    {
        var rules = await bridge.QueryAsync(
            "SELECT id, name, percent, days, from_minute, to_minute, is_active FROM zalmevex_price_rule WHERE remote_id IS NULL;", null,
            cancellationToken).ConfigureAwait(false);
        // The subqueries turn each item's local group or product into that row's remote_id. The
        // value is null when the item names none, or when the named row has no remote_id.
        var items = await bridge.QueryAsync(
            "SELECT i.rule_id,\n"
            + "       (SELECT g.remote_id FROM md_product_group g WHERE g.id = i.group_id) AS remote_group,\n"
            + "       (SELECT p.remote_id FROM md_product p WHERE p.id = i.product_id) AS remote_product\n"
            + "  FROM zalmevex_price_rule_item i\n"
            + " WHERE i.rule_id IN (SELECT id FROM zalmevex_price_rule WHERE remote_id IS NULL);",
            null, cancellationToken).ConfigureAwait(false);
        // Rows whose remote group is null are dropped. Indexing an ILookup with a rule id it lacks
        // yields an empty sequence, so a rule without items gets empty GroupIds and ProductIds.
        var groups = items.Rows
            .Where(r => r.GetInt64("remote_group") is not null)
            .ToLookup(r => r.GetGuid("rule_id") ?? Guid.Empty, r => r.GetInt64("remote_group")!.Value);
        var products = items.Rows
            .Where(r => r.GetInt64("remote_product") is not null)
            .ToLookup(r => r.GetGuid("rule_id") ?? Guid.Empty, r => r.GetInt64("remote_product")!.Value);
        return rules.Rows.Select(r =>
        {
            var id = r.GetGuid("id") ?? Guid.Empty;
            // Null columns fall back to an empty name or zero values, so a null row never stops
            // the offer.
            return new StratusPriceRule
            {
                Name = r.GetString("name") ?? string.Empty,
                Percent = r.GetInt32("percent") ?? 0,
                Days = r.GetInt32("days") ?? 0,
                FromMinute = r.GetInt32("from_minute") ?? 0,
                ToMinute = r.GetInt32("to_minute") ?? 0,
                Active = r.GetBoolean("is_active"),
                GroupIds = [.. groups[id].Distinct()],
                ProductIds = [.. products[id].Distinct()],
            };
        })
            .ToList();
    }

    private async Task<List<DbCommand>> CommandsForAsync(StratusPriceRule rule, CancellationToken cancellationToken)
    {
        // The same parameter set serves both removal deletes and the lookup of an existing local
        // row.
        var parameters = new Dictionary<string, object?> { ["remote"] = rule.Id };
        // Removing a remote id that was never stored deletes nothing.
        if (rule.Removed)
        {
            // Items go with the rule.
            return
            [
                new DbCommand("DELETE FROM zalmevex_price_rule_item WHERE rule_id IN (SELECT id FROM zalmevex_price_rule WHERE remote_id = @remote);", parameters),
                new DbCommand("DELETE FROM zalmevex_price_rule WHERE remote_id = @remote;", parameters),
            ];
        }

        var existing = (await bridge.QueryAsync(
                "SELECT id FROM zalmevex_price_rule WHERE remote_id = @remote;",
                parameters, cancellationToken)
            .ConfigureAwait(false)).First?.GetGuid("id");
        // Reusing the stored local id makes the insert below hit ON CONFLICT and update in place,
        // bumping version. A fresh id inserts a new row whose version is not set by this
        // statement.
        var id = existing ?? ids.NewId();

        // All items of the rule are deleted and then re-inserted, so the stored item set always
        // matches the one on the page.
        var commands = new List<DbCommand>
        {
            new(
                "INSERT INTO zalmevex_price_rule (id, name, percent, days, from_minute, to_minute, is_active, remote_id)\n"
                + "VALUES (@id, @name, @percent, @days, @from, @to, @active, @remote)\n"
                + "ON CONFLICT (id) DO UPDATE\n"
                + "   SET name = excluded.name, percent = excluded.percent, days = excluded.days,\n"
                + "       from_minute = excluded.from_minute, to_minute = excluded.to_minute,\n"
                + "       is_active = excluded.is_active, version = zalmevex_price_rule.version + 1;",
                new Dictionary<string, object?>
                {
                    ["id"] = id,
                    ["name"] = rule.Name.Trim(),
                    ["percent"] = rule.Percent,
                    ["days"] = rule.Days,
                    ["from"] = rule.FromMinute,
                    ["to"] = rule.ToMinute,
                    ["active"] = rule.Active,
                    ["remote"] = rule.Id,
                }),
            new("DELETE FROM zalmevex_price_rule_item WHERE rule_id = @id;",
                new Dictionary<string, object?> { ["id"] = id }),
        };
        // Distinct keeps repeated ids to one row each. For example, GroupIds [5, 5, 7] gives two
        // inserts.
        commands.AddRange(rule.GroupIds.Distinct().Select(group => new DbCommand(
            "INSERT INTO zalmevex_price_rule_item (rule_id, remote_group_id) VALUES (@id, @group);",
            new Dictionary<string, object?> { ["id"] = id, ["group"] = group })));
        commands.AddRange(rule.ProductIds.Distinct().Select(product => new DbCommand(
            "INSERT INTO zalmevex_price_rule_item (rule_id, remote_product_id) VALUES (@id, @product);",
            new Dictionary<string, object?> { ["id"] = id, ["product"] = product })));
        return commands;
    }

    private async Task<string> GetCursorAsync(CancellationToken cancellationToken)
    {
        var first = (await bridge.QueryAsync(
                "SELECT cursor FROM sys_sync_cursor WHERE entity = @entity;",
                new Dictionary<string, object?> { ["entity"] = Entity }, cancellationToken)
            .ConfigureAwait(false)).First;
        // A missing row, or a null cursor stored from a page without NextCursor, reads back as an
        // empty string. That is the same value OfferAsync writes to restart the pull.
        return first?.GetString("cursor") ?? string.Empty;
    }

    /// <summary>
    /// The upsert also stamps last_success_at with local time and clears last_error.
    /// </summary>
    private static DbCommand SetCursor(string? cursor) =>
        new("INSERT INTO sys_sync_cursor (entity, cursor, last_success_at, last_error)\n"
            + "VALUES (@entity, @cursor, @at, NULL)\n"
            + "ON CONFLICT (entity) DO UPDATE SET\n"
            + "    cursor = excluded.cursor, last_success_at = excluded.last_success_at, last_error = NULL;",
            new Dictionary<string, object?> { ["entity"] = Entity, ["cursor"] = cursor, ["at"] = DateTime.Now });
}
