/*
 * Pulls the HQ's modifier groups, options, group targets and combo components from the Stratus
 * client, turns them into one ordered list of delete-then-insert commands, and hands that list to
 * the database bridge in a single call. Each remote id is mapped to a local id inside the SQL
 * through `remote_id` lookups. The method returns the group count, or -1 when the fetch fails.
 */
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Stratus;

/// <summary>
/// Replaces the local modifier tables wholesale from Stratus (the HQ owns
/// them) so a portable terminal wires “Cerveza → Ice / No ice + Lime” with
/// no per-terminal setup. Runs after catalogue/customer sync, so product and
/// category references already resolve to local ids.
/// </summary>
public sealed class ModifierSync
{
    public const string Entity = "modifiers";

    private readonly StratusClient _client;
    private readonly IDbBridge _bridge;

    public ModifierSync(StratusClient client, IDbBridge bridge)
    {
        _client = client;
        _bridge = bridge;
    }

    public async Task<int> RunAsync(CancellationToken cancellationToken = default)
    {
        // On a null or unsuccessful answer, no command has been built yet, so the existing local
        // tables stay as they were.
        var answer = await _client.GetModifiersAsync(cancellationToken).ConfigureAwait(false);
        if (answer is null || !answer.Success)
        {
            // The server couldn't be reached or reported failure — signal failure so the runner
            // doesn't acknowledge and the next heartbeat retries.
            return -1;
        }

        // The deletes go first in the same batch, and the group table is cleared last. The inserts
        // below therefore rebuild everything from an empty state.
        var commands = new List<DbCommand>
        {
            new("DELETE FROM zalmevex_modifier_target;"),
            new("DELETE FROM zalmevex_modifier_option;"),
            new("DELETE FROM zalmevex_modifier_group;"),
            new("DELETE FROM zalmevex_combo_item;"),
        };

        foreach (var group in answer.Groups)
        {
            // Only the exact string "variant" is kept; any other value, including null or
            // "Variant", is stored as "extra".
            commands.Add(new DbCommand(
                "INSERT INTO zalmevex_modifier_group (id, name, kind, min_choices, max_choices, sort_order) "
                + "VALUES (@id, @name, @kind, @min, @max, @sort);",
                new Dictionary<string, object?>
                {
                    ["id"] = group.Id,
                    ["name"] = group.Name,
                    ["kind"] = group.Kind == "variant" ? "variant" : "extra",
                    ["min"] = group.MinChoices,
                    ["max"] = group.MaxChoices,
                    ["sort"] = group.SortOrder,
                }));

            // A `ProductId` of 0 or less binds null, and an id with no local product also makes
            // the subquery yield NULL. Either way the option is stored without a linked product.
            commands.AddRange(group.Options.Select(o => new DbCommand(
                "INSERT INTO zalmevex_modifier_option (id, group_id, name, price_delta_minor, product_id, sort_order) "
                + "VALUES (@id, @group, @name, @delta, (SELECT id FROM md_product WHERE remote_id = @product), @sort);",
                new Dictionary<string, object?>
                {
                    ["id"] = o.Id,
                    ["group"] = group.Id,
                    ["name"] = o.Name,
                    ["delta"] = o.PriceDeltaMinor,
                    ["product"] = o.ProductId > 0 ? o.ProductId : null,
                    ["sort"] = o.SortOrder,
                })));

            // The SELECT yields no row for a remote id missing locally, so that target is dropped
            // rather than failing the batch. `'g'` marks group targets and `'p'` marks product
            // targets.
            commands.AddRange(group.GroupIds.Distinct().Select(id => new DbCommand(
                "INSERT OR IGNORE INTO zalmevex_modifier_target (group_id, kind, object_id) "
                + "SELECT @group, 'g', id FROM md_product_group WHERE remote_id = @object;",
                new Dictionary<string, object?>
                {
                    ["group"] = group.Id,
                    ["object"] = id,
                })));

            commands.AddRange(group.ProductIds.Distinct().Select(id => new DbCommand(
                "INSERT OR IGNORE INTO zalmevex_modifier_target (group_id, kind, object_id) "
                + "SELECT @group, 'p', id FROM md_product WHERE remote_id = @object;",
                new Dictionary<string, object?>
                {
                    ["group"] = group.Id,
                    ["object"] = id,
                })));
        }

        // `AddRange` enumerates the lambda once, so sort numbers run 0, 1, 2 across all combos in
        // answer order, not per parent product.
        var order = 0;
        // Both the parent and the component must resolve locally, or the cross join produces no
        // row. `QuantityThousandths` is stored unconverted.
        commands.AddRange(answer.Combos.Select(c => new DbCommand(
            "INSERT OR REPLACE INTO zalmevex_combo_item (product_id, component_product_id, quantity, sort_order) "
            + "SELECT p.id, c.id, @qty, @sort FROM md_product p, md_product c "
            + "WHERE p.remote_id = @product AND c.remote_id = @component;",
            new Dictionary<string, object?>
            {
                ["product"] = c.ProductId,
                ["component"] = c.ComponentProductId,
                ["qty"] = c.QuantityThousandths,
                ["sort"] = order++,
            })));

        await _bridge.ExecuteBatchAsync(commands, cancellationToken).ConfigureAwait(false);
        // An empty group list returns 0 after the tables were cleared, which is distinct from the
        // -1 failure result.
        return answer.Groups.Count;
    }
}
