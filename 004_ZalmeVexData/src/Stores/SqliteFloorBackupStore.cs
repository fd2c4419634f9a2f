/*
 * Turns the active floor plan (sections, fixed tables, table types, floor objects) into a format-2
 * FloorBackup, and can queue it to the outbox or import one. QueueIfChangedAsync exports the plan
 * and hashes its JSON with SHA-256. It writes to the outbox only when the hash differs from the
 * one stored in sys_setting, and it stores the new hash and version in the same batch. ImportAsync
 * refuses newer formats and refuses while any bill is open. It deactivates rows missing from the
 * backup, upserts the rest, and records the backup's hash and the given version under the same
 * keys.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Data.Stores;

/// <summary>
/// Планот на локалите (секции, маси, типови маси и предмети) како бекап: се извезува, се увезува,
/// а кога е сменет се реди во outbox (приоритет 40) за испраќање.
/// </summary>
public sealed class SqliteFloorBackupStore : IFloorBackupStore
{
    /// <summary>Верзијата на последниот испратен или увезен план.</summary>
    public const string VersionKey = "floor.backup_version";
    /// <summary>
    /// Holds the upper-case hex SHA-256 of the JSON of the last queued or imported plan.
    /// </summary>
    public const string HashKey = "floor.backup_hash";

    private readonly IDbBridge _bridge;
    private readonly IIdGenerator _ids;

    /// <summary>
    /// Both hashing paths serialize with these options, so an export and an imported backup with
    /// equal content give equal hashes.
    /// </summary>
    public static System.Text.Json.JsonSerializerOptions Json => FloorBackup.Json;

    public SqliteFloorBackupStore(IDbBridge bridge, IIdGenerator ids)
    {
        _bridge = bridge;
        _ids = ids;
    }

    public async Task<FloorBackup> ExportAsync(CancellationToken cancellationToken = default)
    {
        // Само активните секции и нивните фиксни маси.
        var sections = await _bridge.QueryAsync(
            """
            SELECT id, name, sort_order, image_file, image_width, image_height
              FROM zalmevex_section WHERE is_active = 1 ORDER BY sort_order, name;
            """, null, cancellationToken).ConfigureAwait(false);
        // Only active, fixed tables in active sections are included. The ORDER BY keeps row order
        // stable between runs, which keeps the hash stable when nothing has changed.
        var tables = await _bridge.QueryAsync(
            """
            SELECT t.id, t.section_id, t.name, t.grid_row, t.grid_col, t.seats, t.plan_x, t.plan_y, t.plan_w, t.plan_h,
                   t.shape, t.rotation, t.type_id
              FROM zalmevex_table t
              JOIN zalmevex_section s ON s.id = t.section_id AND s.is_active = 1
             WHERE t.is_active = 1 AND t.is_fixed = 1
             ORDER BY t.section_id, t.grid_row, t.grid_col, t.name;
            """, null, cancellationToken).ConfigureAwait(false);
        // Table types are not filtered by section or by use.
        var types = await _bridge.QueryAsync(
            "SELECT id, name, shape, image_file FROM zalmevex_table_type WHERE is_active = 1 ORDER BY name;",
            null, cancellationToken).ConfigureAwait(false);
        // Предметите на планот во активните секции.
        var objects = await _bridge.QueryAsync(
            """
            SELECT o.id, o.section_id, o.kind, o.plan_x, o.plan_y, o.plan_w, o.plan_h, o.rotation, o.shape,
                   o.image_file, o.color, o.text
              FROM zalmevex_floor_object o
              JOIN zalmevex_section s ON s.id = o.section_id AND s.is_active = 1
             WHERE o.is_active = 1
             ORDER BY o.section_id, o.sort_order, o.id;
            """, null, cancellationToken).ConfigureAwait(false);

        // ImportAsync rejects any format above this value.
        const int format = 2;
        // Null columns get defaults: ids become Guid.Empty and shapes become "Square". Table
        // plan_x and plan_y stay nullable, but floor-object coordinates fall back to 0.
        return new FloorBackup(
            format,
            sections.Rows.Select(r => new FloorBackupSection(
                r.GetGuid("id") ?? Guid.Empty,
                r.GetString("name") ?? string.Empty,
                r.GetInt32("sort_order") ?? 0,
                r.GetString("image_file"),
                r.GetInt32("image_width") ?? 0,
                r.GetInt32("image_height") ?? 0)).ToArray(),
            tables.Rows.Select(r => new FloorBackupTable(
                r.GetGuid("id") ?? Guid.Empty,
                r.GetGuid("section_id") ?? Guid.Empty,
                r.GetString("name") ?? string.Empty,
                r.GetInt32("grid_row") ?? 0,
                r.GetInt32("grid_col") ?? 0,
                r.GetInt32("seats") ?? 0,
                r.GetInt32("plan_x"),
                r.GetInt32("plan_y"),
                r.GetInt32("plan_w") ?? 0,
                r.GetInt32("plan_h") ?? 0,
                r.GetString("shape") ?? "Square",
                r.GetInt32("rotation") ?? 0,
                r.GetGuid("type_id"))).ToArray(),
            types.Rows.Select(r => new FloorBackupType(
                r.GetGuid("id") ?? Guid.Empty,
                r.GetString("name") ?? string.Empty,
                r.GetString("shape") ?? "Square",
                r.GetString("image_file"))).ToArray(),
            objects.Rows.Select(r => new FloorBackupObject(
                r.GetGuid("id") ?? Guid.Empty,
                r.GetGuid("section_id") ?? Guid.Empty,
                r.GetString("kind") ?? "Shape",
                r.GetInt32("plan_x") ?? 0,
                r.GetInt32("plan_y") ?? 0,
                r.GetInt32("plan_w") ?? 0,
                r.GetInt32("plan_h") ?? 0,
                r.GetInt32("rotation") ?? 0,
                r.GetString("shape") ?? "Square",
                r.GetString("image_file"),
                r.GetString("color"),
                r.GetString("text"))).ToArray());
    }

    public async Task<bool> QueueIfChangedAsync(DateTime at, CancellationToken cancellationToken = default)
    {
        // The full plan is queried on every call, even when nothing has changed.
        var plan = await ExportAsync(cancellationToken).ConfigureAwait(false);
        // Нема план: нема што да се испрати.
        if (!plan.HasPlan) return false;

        var json = System.Text.Json.JsonSerializer.Serialize(plan, Json);
        // Convert.ToHexString gives upper-case hex, and the comparison below ignores case.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
        var settings = await _bridge.QueryAsync(
            "SELECT key, value FROM sys_setting WHERE key IN (@version, @hash);",
            new Dictionary<string, object?> { ["version"] = VersionKey, ["hash"] = HashKey },
            cancellationToken).ConfigureAwait(false);
        // Returns null when the setting row is missing.
        string? Read(string key) => settings.Rows.FirstOrDefault(r => r.GetString("key") == key)?.GetString("value");
        // A missing stored hash never matches, so the first call always queues.
        if (string.Equals(Read(HashKey), hash, StringComparison.OrdinalIgnoreCase)) return false;

        // A missing or non-numeric stored version gives 1. A stored "7" gives 8.
        var version = (int.TryParse(Read(VersionKey), out var parsed) ? parsed : 0) + 1;
        // The delete is placed before the insert, so it cannot remove the row being added. The
        // version and hash are written in the same batch.
        await _bridge.ExecuteBatchAsync(
        [
            // Останува само последната верзија: претходните неиспратени се бришат.
            new DbCommand(
                "DELETE FROM outbox WHERE entity_type = 'FloorPlan' AND sent_at IS NULL;",
                null, false),
            new DbCommand(
                """
                INSERT INTO outbox (id, entity_type, entity_id, priority, payload_json, status, created_at)
                VALUES (@id, 'FloorPlan', @version, 40, @payload, 'Pending', @at);
                """,
                new Dictionary<string, object?>
                {
                    ["id"] = _ids.NewId(),
                    ["version"] = version.ToString(CultureInfo.InvariantCulture),
                    ["payload"] = json,
                    ["at"] = at,
                }, false),
            Set(VersionKey, version.ToString(CultureInfo.InvariantCulture)),
            Set(HashKey, hash),
        ], cancellationToken).ConfigureAwait(false);
        // True means a new outbox row was written.
        return true;
    }

    /// <summary>
    /// The version argument is stored unchanged, not incremented.
    /// </summary>
    public async Task ImportAsync(FloorBackup backup, int version, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(backup);
        // План во понов формат не може да се прочита.
        if (backup.Format > 2)
            throw new InvalidOperationException(
                "Распоредот е зачуван од понова верзија на galreRo. Прво ажурирајте ја касата.");

        // Планот не се презема додека има отворени сметки.
        var open = await _bridge.QueryAsync(
            "SELECT COUNT(*) AS n FROM document WHERE status IN ('Open', 'Paying');",
            null, cancellationToken).ConfigureAwait(false);
        // A missing row or null count counts as zero open bills.
        var openN = open.First?.GetInt64("n");
        if (openN.GetValueOrDefault() > 0)
            throw new InvalidOperationException(
                "Има отворени сметки. Распоредот се презема на каса без отворени сметки.");

        // Retire commands run before the upserts. Rows listed in the backup are left alone by
        // Retire, and the upserts set is_active = 1 anyway. A null Objects list counts as empty,
        // so every active floor object is deactivated.
        var commands = new List<DbCommand>
        {
            // Што го нема во бекапот се деактивира.
            Retire("zalmevex_section", backup.Sections.Select(s => s.Id)),
            Retire("zalmevex_table_type", backup.Types.Select(t => t.Id)),
            Retire("zalmevex_table", backup.Tables.Select(t => t.Id)),
            Retire("zalmevex_floor_object", (backup.Objects ?? []).Select(o => o.Id)),
        };
        // A new row starts at version 1. An existing id keeps its row and its version goes up by
        // one.
        foreach (var section in backup.Sections)
        {
            commands.Add(new DbCommand(
                """
                INSERT INTO zalmevex_section (id, name, sort_order, image_file, image_width, image_height, is_active, version)
                VALUES (@id, @name, @sort, @image, @width, @height, 1, 1)
                ON CONFLICT (id) DO UPDATE SET
                    name = excluded.name, sort_order = excluded.sort_order, image_file = excluded.image_file,
                    image_width = excluded.image_width, image_height = excluded.image_height, is_active = 1,
                    version = zalmevex_section.version + 1;
                """,
                new Dictionary<string, object?>
                {
                    ["id"] = section.Id, ["name"] = section.Name, ["sort"] = section.SortOrder,
                    ["image"] = section.ImageFile, ["width"] = section.ImageWidth, ["height"] = section.ImageHeight,
                }));
        }

        foreach (var type in backup.Types)
        {
            commands.Add(new DbCommand(
                """
                INSERT INTO zalmevex_table_type (id, name, shape, image_file, is_active, version)
                VALUES (@id, @name, @shape, @image, 1, 1)
                ON CONFLICT (id) DO UPDATE SET
                    name = excluded.name, shape = excluded.shape, image_file = excluded.image_file, is_active = 1,
                    version = zalmevex_table_type.version + 1;
                """,
                new Dictionary<string, object?>
                {
                    ["id"] = type.Id, ["name"] = type.Name, ["shape"] = type.Shape, ["image"] = type.ImageFile,
                }));
        }

        // Imported tables are always marked fixed. name_key is the trimmed, lower-cased name, so "
        // Table 5 " becomes "table 5".
        foreach (var table in backup.Tables)
        {
            commands.Add(new DbCommand(
                """
                INSERT INTO zalmevex_table (id, section_id, name, name_key, grid_row, grid_col, seats, is_active, is_fixed,
                                         plan_x, plan_y, plan_w, plan_h, shape, rotation, type_id, version)
                VALUES (@id, @section, @name, @key, @row, @col, @seats, 1, 1,
                        @x, @y, @w, @h, @shape, @rotation, @type, 1)
                ON CONFLICT (id) DO UPDATE SET
                    section_id = excluded.section_id, name = excluded.name, name_key = excluded.name_key,
                    grid_row = excluded.grid_row, grid_col = excluded.grid_col, seats = excluded.seats,
                    is_active = 1, is_fixed = 1, plan_x = excluded.plan_x, plan_y = excluded.plan_y,
                    plan_w = excluded.plan_w, plan_h = excluded.plan_h, shape = excluded.shape,
                    rotation = excluded.rotation, type_id = excluded.type_id, version = zalmevex_table.version + 1;
                """,
                new Dictionary<string, object?>
                {
                    ["id"] = table.Id, ["section"] = table.SectionId, ["name"] = table.Name,
                    ["key"] = table.Name.Trim().ToLowerInvariant(), ["row"] = table.GridRow, ["col"] = table.GridCol,
                    ["seats"] = table.Seats, ["x"] = table.X, ["y"] = table.Y,
                    ["w"] = table.Width, ["h"] = table.Height, ["shape"] = table.Shape, ["rotation"] = table.Rotation,
                    ["type"] = table.TypeId,
                }));
        }

        // sort_order is renumbered from 1 in backup order. Export reads objects back by
        // sort_order, so relative order survives a round trip.
        var order = 0;
        foreach (var obj in backup.Objects ?? [])
        {
            commands.Add(new DbCommand(
                """
                INSERT INTO zalmevex_floor_object (id, section_id, kind, plan_x, plan_y, plan_w, plan_h, rotation, shape,
                                                image_file, color, text, sort_order, is_active, version)
                VALUES (@id, @section, @kind, @x, @y, @w, @h, @rotation, @shape, @image, @color, @text, @sort, 1, 1)
                ON CONFLICT (id) DO UPDATE SET
                    section_id = excluded.section_id, kind = excluded.kind, plan_x = excluded.plan_x,
                    plan_y = excluded.plan_y, plan_w = excluded.plan_w, plan_h = excluded.plan_h,
                    rotation = excluded.rotation, shape = excluded.shape, image_file = excluded.image_file,
                    color = excluded.color, text = excluded.text, sort_order = excluded.sort_order, is_active = 1,
                    version = zalmevex_floor_object.version + 1;
                """,
                new Dictionary<string, object?>
                {
                    ["id"] = obj.Id, ["section"] = obj.SectionId, ["kind"] = obj.Kind,
                    ["x"] = obj.X, ["y"] = obj.Y, ["w"] = obj.Width, ["h"] = obj.Height,
                    ["rotation"] = obj.Rotation, ["shape"] = obj.Shape, ["image"] = obj.ImageFile,
                    ["color"] = obj.Color, ["text"] = obj.Text, ["sort"] = ++order,
                }));
        }

        // Хешот и верзијата на увезениот план се паметат, за истиот план да не се реди повторно во outbox.
        var hash = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(backup, Json))));
        // Hashes the backup as given, not a fresh export of the database after import.
        commands.Add(Set(HashKey, hash));
        commands.Add(Set(VersionKey, version.ToString(CultureInfo.InvariantCulture)));
        // Nothing is written before the format and open-bill checks pass. All the changes go out
        // in this single batch call.
        await _bridge.ExecuteBatchAsync(commands, cancellationToken).ConfigureAwait(false);
    }

    private static DbCommand Retire(string table, IEnumerable<Guid> keep)
    {
        var keepList = keep.Select(id => id.ToString()).ToList();
        var parameters = new Dictionary<string, object?>();
        for (var i = 0; i < keepList.Count; i++) parameters[$"k{i}"] = keepList[i];
        var inClause = keepList.Count == 0
            ? string.Empty
            : " AND id NOT IN (" + string.Join(", ", keepList.Select((_, i) => $"@k{i}")) + ")";
        return new DbCommand(
            $"UPDATE {table} SET is_active = 0 WHERE is_active = 1{inClause};", parameters);
    }

    /// <summary>
    /// Inserts the key, or overwrites its value if the key already exists.
    /// </summary>
    private static DbCommand Set(string key, string value) => new(
        """
        INSERT INTO sys_setting (key, value) VALUES (@key, @value)
        ON CONFLICT (key) DO UPDATE SET value = excluded.value;
        """,
        new Dictionary<string, object?> { ["key"] = key, ["value"] = value });
}
