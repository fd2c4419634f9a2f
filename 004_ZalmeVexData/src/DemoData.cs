using System.Globalization;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Data;

/// <summary>
/// The demo data a development copy, <c>--demo</c> and the demo stick start with: three waiters,
/// a menu of four groups with a scanned barcode, and a room of twelve tables. The ids are the ones
/// the pictures tour uses: Марко is user 1 (PIN 1111), Ана 2 (2222), Горан 3, the supervisor
/// (3333), and each product's id is its code.
/// </summary>
public static class DemoData
{
    private static readonly (long Id, string Username, string Name, string Pin, bool Supervisor)[] Users =
    [
        (1, "marko", "Марко", "1111", false),
        (2, "ana", "Ана", "2222", false),
        (3, "goran", "Горан", "3333", true),
    ];

    private static readonly (long Id, string Name, string Color)[] Groups =
    [
        (1, "Кафе", "#6D4C41"),
        (2, "Безалкохолни", "#00838F"),
        (3, "Пиво", "#F9A825"),
        (4, "Храна", "#E64A19"),
    ];

    private static readonly (long Code, string Name, long Group, long Price, string VatGroup, int VatRate, bool MadeInMk)[] Products =
    [
        (101, "Еспресо", 1, 8000, "A", 1800, false),
        (103, "Капучино", 1, 10000, "A", 1800, false),
        (105, "Турско кафе", 1, 6000, "A", 1800, false),
        (201, "Кока-кола 0.33", 2, 9000, "A", 1800, false),
        (203, "Минерална вода", 2, 6000, "A", 1800, true),
        (301, "Скопско 0.5", 3, 12000, "A", 1800, true),
        (302, "Точено пиво 0.3", 3, 9000, "A", 1800, true),
        (401, "Пица Капричиоза", 4, 35000, "A", 1800, false),
        (402, "Бурек", 4, 8000, "B", 500, true),
    ];

    /// <summary>
    /// Seeds the demo data into a database that has no products, no sections and no bills yet;
    /// any other database is left as it is, so a demo copy keeps what was entered. The accounts a
    /// database is born with step aside from the ids 1–3 of the demo waiters.
    /// </summary>
    public static async Task SeedIfEmptyAsync(IDbBridge bridge, IIdGenerator ids, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(bridge);
        ArgumentNullException.ThrowIfNull(ids);
        var used = await bridge.QueryAsync(
            "SELECT (SELECT COUNT(*) FROM md_product) + (SELECT COUNT(*) FROM zalmevex_section)\n" +
            "     + (SELECT COUNT(*) FROM document) AS used;",
            null, cancellationToken).ConfigureAwait(false);
        if ((used.First?.GetInt64("used") ?? 0) > 0)
            return;

        var commands = new List<DbCommand> { new("UPDATE md_user SET id = id + (SELECT MAX(MAX(id), 3) FROM md_user) WHERE id <= 3;") };
        commands.AddRange(Users.Select(u => new DbCommand(
            "INSERT INTO md_user (id, is_local, username, display_name, pin, is_supervisor, can_discount, is_active, removed)\n" +
            "VALUES (@id, 1, @username, @name, @pin, @supervisor, @supervisor, 1, 0);",
            new Dictionary<string, object?>
            {
                ["id"] = u.Id, ["username"] = u.Username, ["name"] = u.Name, ["pin"] = u.Pin, ["supervisor"] = u.Supervisor,
            })));
        commands.AddRange(Groups.Select(g => new DbCommand(
            "INSERT INTO md_product_group (id, is_local, name, short_name, color, sort_order, show_in_sale, removed)\n" +
            "VALUES (@id, 1, @name, @name, @color, @id, 1, 0);",
            new Dictionary<string, object?> { ["id"] = g.Id, ["name"] = g.Name, ["color"] = g.Color })));
        commands.AddRange(Products.Select(p => new DbCommand(
            "INSERT INTO md_product (id, is_local, code, name, short_name, group_id, uom, price_with_vat, vat_rate,\n" +
            "                        vat_group, made_in_mk, stock_qty, removed, search_key)\n" +
            "VALUES (@id, 1, @code, @name, @name, @group, 'ком', @price, @vatRate, @vatGroup, @madeInMk, 0, 0, @searchKey);",
            new Dictionary<string, object?>
            {
                ["id"] = p.Code, ["code"] = p.Code.ToString(CultureInfo.InvariantCulture), ["name"] = p.Name,
                ["group"] = p.Group, ["price"] = p.Price, ["vatRate"] = p.VatRate, ["vatGroup"] = p.VatGroup,
                ["madeInMk"] = p.MadeInMk, ["searchKey"] = $"{p.Code} {p.Name} {p.Name}".ToLowerInvariant(),
            })));
        commands.Add(new DbCommand(
            "INSERT INTO md_barcode (product_id, barcode, removed) VALUES (@product, @barcode, 0);",
            new Dictionary<string, object?> { ["product"] = 101L, ["barcode"] = "38600000101" }));

        var section = ids.NewId();
        commands.Add(new DbCommand(
            "INSERT INTO zalmevex_section (id, name, sort_order, is_active, version) VALUES (@id, @name, 0, 1, 1);",
            new Dictionary<string, object?> { ["id"] = section, ["name"] = "Сала" }));
        for (var i = 0; i < 12; i++)
        {
            var name = (i + 1).ToString(CultureInfo.InvariantCulture);
            commands.Add(new DbCommand(
                "INSERT INTO zalmevex_table (id, section_id, name, name_key, grid_row, grid_col, seats, is_active, is_fixed, version)\n" +
                "VALUES (@id, @section, @name, @name, @row, @col, 4, 1, 1, 1);",
                new Dictionary<string, object?>
                {
                    ["id"] = ids.NewId(), ["section"] = section, ["name"] = name, ["row"] = i / 6, ["col"] = i % 6 + 1,
                }));
        }

        await bridge.ExecuteBatchAsync(commands, cancellationToken).ConfigureAwait(false);
    }
}
