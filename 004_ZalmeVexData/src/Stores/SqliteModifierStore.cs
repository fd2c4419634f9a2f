/*
 * Reads and edits modifier groups, their options, the targets each group applies to, and combo
 * components, all through the IDbBridge given to the constructor. GetAsync runs four separate
 * queries and attaches options to their groups by group id before returning one ModifierSetup.
 * AddGroupAsync and AddOptionAsync each batch an insert with a last_insert_rowid() select and
 * return that id, and give the new row a sort order one past the current maximum. KindText turns
 * ModifierKind into the stored text for both add and update, and GetAsync reads that text back.
 */
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Data.Stores;

/// <summary>طبقة تخزين القوائم الإضافية والمنتجات المركّبة</summary>
public sealed class SqliteModifierStore : IModifierStore, IModifierEditor
{
    private readonly IDbBridge _bridge;

    public SqliteModifierStore(IDbBridge bridge)
    {
        _bridge = bridge;
    }

    /// <inheritdoc />
    public async Task<ModifierSetup> GetAsync(CancellationToken cancellationToken = default)
    {
        // Options are loaded first and put in a lookup keyed by group_id so each group below can
        // take its own. ToLookup keeps source order inside each key, so the ORDER BY sort_order,
        // id also orders each group's options. Rows with a null group_id land under key 0.
        const string optionsSql = "SELECT id, group_id, name, price_delta_minor, product_id, sort_order FROM zalmevex_modifier_option ORDER BY sort_order, id;";
        var optionsResult = await _bridge.QueryAsync(optionsSql, cancellationToken: cancellationToken).ConfigureAwait(false);
        var options = optionsResult.Rows.ToLookup(
            r => r.GetInt64("group_id") ?? 0,
            r => new ModifierOption(
                r.GetInt64("id") ?? 0,
                r.GetString("name") ?? string.Empty,
                new Money(r.GetInt64("price_delta_minor") ?? 0),
                r.GetInt64("product_id"),
                r.GetInt32("sort_order") ?? 0));

        const string groupsSql = "SELECT id, name, kind, min_choices, max_choices, sort_order FROM zalmevex_modifier_group ORDER BY sort_order, id;";
        var groupsResult = await _bridge.QueryAsync(groupsSql, cancellationToken: cancellationToken).ConfigureAwait(false);
        var groups = groupsResult.Rows.Select(r =>
        {
            var id = r.GetInt64("id") ?? 0;
            // Kind is matched to "variant" ignoring case; any other text, null included, becomes
            // Extra. Indexing a lookup with an absent key yields an empty sequence, so a group
            // without options gets an empty list rather than an error.
            return new ModifierGroup(
                id,
                r.GetString("name") ?? string.Empty,
                string.Equals(r.GetString("kind"), "variant", StringComparison.OrdinalIgnoreCase) ? ModifierKind.Variant : ModifierKind.Extra,
                r.GetInt32("min_choices") ?? 0,
                r.GetInt32("max_choices") ?? 0,
                r.GetInt32("sort_order") ?? 0,
                options[id].ToList());
        }).ToList();

        const string targetsSql = "SELECT group_id, kind, object_id FROM zalmevex_modifier_target;";
        var targetsResult = await _bridge.QueryAsync(targetsSql, cancellationToken: cancellationToken).ConfigureAwait(false);
        // A null kind is read as "p", and null ids as 0.
        var targets = targetsResult.Rows.Select(r =>
            new ModifierTarget(r.GetInt64("group_id") ?? 0, r.GetString("kind") ?? "p", r.GetInt64("object_id") ?? 0)).ToList();

        const string combosSql = "SELECT product_id, component_product_id, quantity FROM zalmevex_combo_item ORDER BY product_id, sort_order;";
        var combosResult = await _bridge.QueryAsync(combosSql, cancellationToken: cancellationToken).ConfigureAwait(false);
        // The quantity column holds the value SetComboAsync writes from Quantity.Thousandths, and
        // a null quantity is read as 1000.
        var combos = combosResult.Rows.Select(r => new ComboItem(
            r.GetInt64("product_id") ?? 0,
            r.GetInt64("component_product_id") ?? 0,
            new Quantity(r.GetInt64("quantity") ?? 1000))).ToList();

        return new ModifierSetup(groups, targets, combos);
    }

    /// <inheritdoc />
    public async Task<long> AddGroupAsync(
        string name,
        ModifierKind kind,
        int minChoices,
        int maxChoices,
        CancellationToken cancellationToken = default)
    {
        // The sort order is computed inside the INSERT ... SELECT, so no separate read is needed;
        // on an empty table MAX is NULL, IFNULL makes it 0, and the first group gets 1.
        const string insertSql = @"INSERT INTO zalmevex_modifier_group (name, kind, min_choices, max_choices, sort_order)
SELECT @name, @kind, @min, @max, IFNULL(MAX(sort_order), 0) + 1 FROM zalmevex_modifier_group;";
        const string idSql = "SELECT last_insert_rowid() AS id;";
        // Both commands go in one batch so last_insert_rowid() follows the insert just made.
        var result = await _bridge.ExecuteBatchAsync(new DbCommand[]
        {
            new(insertSql, new Dictionary<string, object?> { ["name"] = name, ["kind"] = KindText(kind), ["min"] = minChoices, ["max"] = maxChoices }),
            new(idSql, ReturnsRows: true),
        }, cancellationToken).ConfigureAwait(false);

        // result[1] is the id select's output; a null id comes back as 0.
        return result[1].Rows.Single!.GetInt64("id") ?? 0;
    }

    /// <inheritdoc />
    public Task UpdateGroupAsync(
        long id,
        string name,
        ModifierKind kind,
        int minChoices,
        int maxChoices,
        CancellationToken cancellationToken = default)
    {
        const string sql = "UPDATE zalmevex_modifier_group SET name = @name, kind = @kind, min_choices = @min, max_choices = @max WHERE id = @id;";
        return _bridge.ExecuteAsync(sql, new Dictionary<string, object?>
        {
            ["id"] = id, ["name"] = name, ["kind"] = KindText(kind), ["min"] = minChoices, ["max"] = maxChoices,
        }, cancellationToken);
    }

    /// <inheritdoc />
    public Task RemoveGroupAsync(long id, CancellationToken cancellationToken = default)
    {
        // Options and targets are deleted before the group itself, all in one batch, so no option
        // or target is left pointing at a removed group id.
        return _bridge.ExecuteBatchAsync(new[]
        {
            new DbCommand("DELETE FROM zalmevex_modifier_option WHERE group_id = @id;", new Dictionary<string, object?> { ["id"] = id }),
            new DbCommand("DELETE FROM zalmevex_modifier_target WHERE group_id = @id;", new Dictionary<string, object?> { ["id"] = id }),
            new DbCommand("DELETE FROM zalmevex_modifier_group WHERE id = @id;", new Dictionary<string, object?> { ["id"] = id }),
        }, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<long> AddOptionAsync(
        long groupId,
        string name,
        Money priceDelta,
        long? productId,
        CancellationToken cancellationToken = default)
    {
        // MAX is limited to rows of the same group, so each group numbers its options from 1 on
        // its own, e.g. existing orders 1 and 2 give the new option 3.
        const string insertSql = @"INSERT INTO zalmevex_modifier_option (group_id, name, price_delta_minor, product_id, sort_order)
SELECT @group, @name, @delta, @product, IFNULL(MAX(sort_order), 0) + 1 FROM zalmevex_modifier_option WHERE group_id = @group;";
        const string idSql = "SELECT last_insert_rowid() AS id;";
        var result = await _bridge.ExecuteBatchAsync(new DbCommand[]
        {
            new(insertSql, new Dictionary<string, object?>
            {
                ["group"] = groupId, ["name"] = name, ["delta"] = priceDelta.Minor, ["product"] = productId,
            }),
            new(idSql, ReturnsRows: true),
        }, cancellationToken).ConfigureAwait(false);

        return result[1].Rows.Single!.GetInt64("id") ?? 0;
    }

    /// <inheritdoc />
    public Task UpdateOptionAsync(
        long id,
        string name,
        Money priceDelta,
        long? productId,
        CancellationToken cancellationToken = default)
    {
        const string sql = "UPDATE zalmevex_modifier_option SET name = @name, price_delta_minor = @delta, product_id = @product WHERE id = @id;";
        return _bridge.ExecuteAsync(sql, new Dictionary<string, object?>
        {
            ["id"] = id, ["name"] = name, ["delta"] = priceDelta.Minor, ["product"] = productId,
        }, cancellationToken);
    }

    /// <inheritdoc />
    public Task RemoveOptionAsync(long id, CancellationToken cancellationToken = default)
    {
        const string sql = "DELETE FROM zalmevex_modifier_option WHERE id = @id;";
        return _bridge.ExecuteAsync(sql, new Dictionary<string, object?> { ["id"] = id }, cancellationToken);
    }

    /// <inheritdoc />
    public Task SetTargetAsync(
        long groupId,
        string kind,
        long objectId,
        bool applies,
        CancellationToken cancellationToken = default)
    {
        // applies picks insert or delete. INSERT OR IGNORE skips the row instead of failing on a
        // constraint conflict, and deleting an absent target changes nothing.
        const string addSql = "INSERT OR IGNORE INTO zalmevex_modifier_target (group_id, kind, object_id) VALUES (@group, @kind, @object);";
        const string removeSql = "DELETE FROM zalmevex_modifier_target WHERE group_id = @group AND kind = @kind AND object_id = @object;";
        return _bridge.ExecuteAsync(applies ? addSql : removeSql, new Dictionary<string, object?>
        {
            ["group"] = groupId, ["kind"] = kind, ["object"] = objectId,
        }, cancellationToken);
    }

    /// <inheritdoc />
    public Task SetComboAsync(long productId, IReadOnlyList<ComboItem> items, CancellationToken cancellationToken = default)
    {
        const string deleteSql = "DELETE FROM zalmevex_combo_item WHERE product_id = @product;";
        const string insertSql = "INSERT OR REPLACE INTO zalmevex_combo_item (product_id, component_product_id, quantity, sort_order) VALUES (@product, @component, @qty, @sort);";

        // The combo is replaced as a whole: every row for the product is deleted first, then each
        // item is inserted, so an empty items list clears the combo.
        var commands = new List<DbCommand>
        {
            new(deleteSql, new Dictionary<string, object?> { ["product"] = productId }),
        };
        // The counter is captured by the lambda and increments as AddRange enumerates, giving sort
        // orders 0, 1, 2 in list order. The productId argument is written for every row; the
        // items' own product ids are not used.
        var order = 0;
        commands.AddRange(items.Select(i => new DbCommand(insertSql, new Dictionary<string, object?>
        {
            ["product"] = productId, ["component"] = i.ComponentProductId, ["qty"] = i.Quantity.Thousandths, ["sort"] = order++,
        })));

        // The delete and all inserts go to the bridge as one batch.
        return _bridge.ExecuteBatchAsync(commands, cancellationToken);
    }

    /// <summary>نص نوع القائمة في القاعدة</summary>
    public static string KindText(ModifierKind kind) => kind == ModifierKind.Variant ? "variant" : "extra";
}
