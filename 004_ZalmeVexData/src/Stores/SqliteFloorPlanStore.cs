/*
 * Reads and writes a floor plan through IDbBridge: sections with an optional background image, the
 * tables placed on a section, the kinds of table, and free objects drawn on the plan. Reads turn
 * nullable columns into records with defaults, so a missing name becomes empty text and an
 * unreadable shape becomes Square. The list reads filter on is_active = 1, and deleting a type or
 * object only sets that flag to 0, so removed rows stay stored but drop out of the lists. Saving a
 * type or object is an upsert keyed on id that returns the record as written, with a new id when
 * the caller passed Guid.Empty.
 */
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Data.Stores;

/// <summary>
/// Floor-plan store backed by the <c>zalmevex_section</c>, <c>zalmevex_table_type</c>,
/// <c>zalmevex_table</c> and <c>zalmevex_floor_object</c> tables. Every edit bumps the row's version.
/// </summary>
public sealed class SqliteFloorPlanStore : IFloorPlanStore
{
    private readonly IDbBridge _bridge;
    /// <summary>
    /// Used only when a saved type or object arrives with Guid.Empty as its id.
    /// </summary>
    private readonly IIdGenerator _ids;

    public SqliteFloorPlanStore(IDbBridge bridge, IIdGenerator ids)
    {
        _bridge = bridge;
        _ids = ids;
    }

    public async Task<FloorSection?> GetSectionAsync(Guid sectionId, CancellationToken cancellationToken = default)
    {
        // A missing row gives null. Otherwise the id falls back to the requested one, and a
        // missing image size reads as 0, the same value SetSectionImageAsync writes when the image
        // is cleared.
        var result = await _bridge.QueryAsync(
            "SELECT id, name, image_file, image_width, image_height FROM zalmevex_section WHERE id = @id;",
            new Dictionary<string, object?> { ["id"] = sectionId },
            cancellationToken).ConfigureAwait(false);

        return result.First is { } row
            ? new FloorSection(
                row.GetGuid("id") ?? sectionId,
                row.GetString("name") ?? string.Empty,
                row.GetString("image_file"),
                row.GetInt32("image_width") ?? 0,
                row.GetInt32("image_height") ?? 0)
            : null;
    }

    public async Task<IReadOnlyList<FloorTable>> GetTablesAsync(
        Guid sectionId, CancellationToken cancellationToken = default)
    {
        // Inactive tables are left out. grid_row and grid_col only order tables within each
        // is_fixed group and are not read into FloorTable. plan_x and plan_y pass through as
        // nullable, while width, height and rotation fall back to 0.
        var result = await _bridge.QueryAsync(
            """
            SELECT id, section_id, name, is_fixed, plan_x, plan_y, plan_w, plan_h, shape, rotation, type_id
              FROM zalmevex_table
             WHERE is_active = 1 AND section_id = @section
             ORDER BY is_fixed DESC, grid_row, grid_col, name;
            """,
            new Dictionary<string, object?> { ["section"] = sectionId }, cancellationToken).ConfigureAwait(false);

        // Fixed tables come first.
        return [.. result.Rows.Select(r => new FloorTable(
            r.GetGuid("id") ?? Guid.Empty,
            r.GetGuid("section_id") ?? sectionId,
            r.GetString("name") ?? string.Empty,
            r.GetBoolean("is_fixed"),
            r.GetInt32("plan_x"),
            r.GetInt32("plan_y"),
            r.GetInt32("plan_w") ?? 0,
            r.GetInt32("plan_h") ?? 0,
            ParseShape(r.GetString("shape")),
            r.GetInt32("rotation") ?? 0,
            r.GetGuid("type_id")))];
    }

    /// <summary>
    /// A null or empty imageFile clears the image: the file column becomes NULL and both sizes are
    /// forced to 0 whatever was passed, so ("", 800, 600) stores NULL, 0, 0. An id with no row
    /// updates nothing.
    /// </summary>
    public Task SetSectionImageAsync(
        Guid sectionId, string? imageFile, int width, int height, CancellationToken cancellationToken = default) =>
        _bridge.ExecuteAsync(
            """
            UPDATE zalmevex_section
               SET image_file = @file, image_width = @width, image_height = @height, version = version + 1
             WHERE id = @id;
            """,
            new Dictionary<string, object?>
            {
                ["file"] = string.IsNullOrEmpty(imageFile) ? null : imageFile,
                ["width"] = string.IsNullOrEmpty(imageFile) ? 0 : width,
                ["height"] = string.IsNullOrEmpty(imageFile) ? 0 : height,
                ["id"] = sectionId,
            },
            cancellationToken);

    /// <summary>
    /// Only updates an existing row and never inserts one. A null X or Y stays NULL; otherwise each
    /// is clamped into 0..FloorUnits.Whole. Width and height come from EffectiveWidth and
    /// EffectiveHeight, clamped between MinTableSize and MaxTableSize. Rotation is folded into
    /// 0..359 because C# % keeps the sign of the dividend: -90 gives ((-90 % 360) + 360) % 360 =
    /// 270, and 450 gives (90 + 360) % 360 = 90.
    /// </summary>
    public Task SavePlacementAsync(FloorTable table, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(table);

        // Coordinates are never allowed to wander off the plan, and the edit bumps the version.
        return _bridge.ExecuteAsync(
            """
            UPDATE zalmevex_table
               SET plan_x = @x, plan_y = @y, plan_w = @w, plan_h = @h,
                   shape = @shape, rotation = @rotation, type_id = @type, version = version + 1
             WHERE id = @id;
            """,
            new Dictionary<string, object?>
            {
                ["x"] = table.X is { } px ? Math.Clamp(px, 0, FloorUnits.Whole) : null,
                ["y"] = table.Y is { } py ? Math.Clamp(py, 0, FloorUnits.Whole) : null,
                ["w"] = Math.Clamp(table.EffectiveWidth, FloorUnits.MinTableSize, FloorUnits.MaxTableSize),
                ["h"] = Math.Clamp(table.EffectiveHeight, FloorUnits.MinTableSize, FloorUnits.MaxTableSize),
                ["shape"] = table.Shape.ToString(),
                ["rotation"] = ((table.Rotation % 360) + 360) % 360,
                ["type"] = table.TypeId,
                ["id"] = table.Id,
            },
            cancellationToken);
    }

    public async Task<IReadOnlyList<TableType>> GetTypesAsync(CancellationToken cancellationToken = default)
    {
        // Only active types, sorted by name; shape text is read through ParseShape.
        var result = await _bridge.QueryAsync(
            "SELECT id, name, shape, image_file FROM zalmevex_table_type WHERE is_active = 1 ORDER BY name;",
            parameters: null, cancellationToken).ConfigureAwait(false);

        return [.. result.Rows.Select(r => new TableType(
            r.GetGuid("id") ?? Guid.Empty,
            r.GetString("name") ?? string.Empty,
            ParseShape(r.GetString("shape")),
            r.GetString("image_file")))];
    }

    public async Task<TableType> SaveTypeAsync(TableType type, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(type);
        // The trimmed name is both checked and stored, so a name of only spaces is rejected and "
        // Bar " is saved as "Bar".
        var name = type.Name.Trim();
        if (name.Length == 0) throw new ArgumentException("A kind of table needs a name.", nameof(type));

        // A copy made with `with`; the caller's record is untouched, and the returned copy carries
        // any newly issued id.
        var stored = type with { Id = type.Id == Guid.Empty ? _ids.NewId() : type.Id, Name = name };

        // On an existing id the row is overwritten and is_active is set back to 1, so saving the
        // id of a deleted type brings it back. A new row starts at version 1, and an empty image
        // file is stored as NULL.
        await _bridge.ExecuteAsync(
            """
            INSERT INTO zalmevex_table_type (id, name, shape, image_file, is_active, version)
            VALUES (@id, @name, @shape, @file, 1, 1)
            ON CONFLICT (id) DO UPDATE
               SET name = excluded.name, shape = excluded.shape, image_file = excluded.image_file,
                   is_active = 1, version = zalmevex_table_type.version + 1;
            """,
            new Dictionary<string, object?>
            {
                ["id"] = stored.Id,
                ["name"] = stored.Name,
                ["shape"] = stored.Shape.ToString(),
                ["file"] = string.IsNullOrEmpty(stored.ImageFile) ? null : stored.ImageFile,
            },
            cancellationToken).ConfigureAwait(false);

        return stored;
    }

    /// <summary>
    /// First detaches every table using the type, clearing type_id and bumping those tables'
    /// versions, then marks the type inactive. The type row itself stays, so SaveTypeAsync can
    /// revive it later.
    /// </summary>
    public Task DeleteTypeAsync(Guid typeId, CancellationToken cancellationToken = default) =>
        _bridge.ExecuteBatchAsync(
        [
            new DbCommand(
                "UPDATE zalmevex_table SET type_id = NULL, version = version + 1 WHERE type_id = @id;",
                new Dictionary<string, object?> { ["id"] = typeId }),
            new DbCommand(
                "UPDATE zalmevex_table_type SET is_active = 0, version = version + 1 WHERE id = @id;",
                new Dictionary<string, object?> { ["id"] = typeId }),
        ],
        cancellationToken);

    /// <summary>
    /// Case-insensitive. Null, empty or unknown text gives Square, so "round" and "Round" read the
    /// same.
    /// </summary>
    private static TableShape ParseShape(string? value) =>
        Enum.TryParse<TableShape>(value, ignoreCase: true, out var shape) ? shape : TableShape.Square;

    public async Task<IReadOnlyList<FloorObject>> GetObjectsAsync(
        Guid sectionId, CancellationToken cancellationToken = default)
    {
        // Order follows the sort_order that SaveObjectAsync assigns on insert, with id breaking
        // ties.
        var result = await _bridge.QueryAsync(
            """
            SELECT id, section_id, kind, plan_x, plan_y, plan_w, plan_h, rotation, shape,
                   image_file, color, text
              FROM zalmevex_floor_object
             WHERE section_id = @section AND is_active = 1
             ORDER BY sort_order, id;
            """,
            new Dictionary<string, object?> { ["section"] = sectionId }, cancellationToken).ConfigureAwait(false);

        // Unlike ParseShape, kind and shape are parsed case-sensitively here. A missing position
        // falls back to 5000, a missing size to 900, and a missing section id to Guid.Empty rather
        // than the requested section.
        return [.. result.Rows.Select(r => new FloorObject(
            r.GetGuid("id") ?? Guid.Empty,
            r.GetGuid("section_id") ?? Guid.Empty,
            Enum.TryParse<FloorObjectKind>(r.GetString("kind"), out var kind) ? kind : FloorObjectKind.Shape,
            r.GetInt32("plan_x") ?? 5000,
            r.GetInt32("plan_y") ?? 5000,
            r.GetInt32("plan_w") ?? 900,
            r.GetInt32("plan_h") ?? 900,
            r.GetInt32("rotation") ?? 0,
            Enum.TryParse<TableShape>(r.GetString("shape"), out var shape) ? shape : TableShape.Square,
            r.GetString("image_file"),
            r.GetString("color"),
            r.GetString("text")))];
    }

    public async Task<FloorObject> SaveObjectAsync(FloorObject floorObject, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(floorObject);
        // A copy made with `with`; only the id may differ from the argument.
        var stored = floorObject with { Id = floorObject.Id == Guid.Empty ? _ids.NewId() : floorObject.Id };

        // sort_order is set only on insert, as the section's largest sort_order plus 1 (IFNULL
        // makes the first object 1; a section whose maximum is 3 gets 4). The update branch leaves
        // sort_order alone, so re-saving keeps an object's place. Unlike SavePlacementAsync,
        // nothing is clamped. Empty image, color and text are stored as NULL.
        await _bridge.ExecuteAsync(
            """
            INSERT INTO zalmevex_floor_object (id, section_id, kind, plan_x, plan_y, plan_w, plan_h, rotation, shape,
                                image_file, color, text, sort_order, is_active, version)
            VALUES (@id, @section, @kind, @x, @y, @w, @h, @rotation, @shape, @file, @color, @text,
                    (SELECT IFNULL(MAX(sort_order), 0) + 1 FROM zalmevex_floor_object WHERE section_id = @section), 1, 1)
            ON CONFLICT (id) DO UPDATE
               SET section_id = excluded.section_id, kind = excluded.kind, plan_x = excluded.plan_x,
                   plan_y = excluded.plan_y, plan_w = excluded.plan_w, plan_h = excluded.plan_h,
                   rotation = excluded.rotation, shape = excluded.shape, image_file = excluded.image_file,
                   color = excluded.color, text = excluded.text, is_active = 1,
                   version = zalmevex_floor_object.version + 1;
            """,
            new Dictionary<string, object?>
            {
                ["id"] = stored.Id,
                ["section"] = stored.SectionId,
                ["kind"] = stored.Kind.ToString(),
                ["x"] = stored.X,
                ["y"] = stored.Y,
                ["w"] = stored.Width,
                ["h"] = stored.Height,
                ["rotation"] = stored.Rotation,
                ["shape"] = stored.Shape.ToString(),
                ["file"] = string.IsNullOrEmpty(stored.ImageFile) ? null : stored.ImageFile,
                ["color"] = string.IsNullOrEmpty(stored.Color) ? null : stored.Color,
                ["text"] = string.IsNullOrEmpty(stored.Text) ? null : stored.Text,
            },
            cancellationToken).ConfigureAwait(false);

        return stored;
    }

    /// <summary>
    /// Only hides the row. It still counts toward MAX(sort_order), because that subquery does not
    /// filter on is_active.
    /// </summary>
    public Task DeleteObjectAsync(Guid objectId, CancellationToken cancellationToken = default) =>
        _bridge.ExecuteAsync(
            "UPDATE zalmevex_floor_object SET is_active = 0, version = version + 1 WHERE id = @id;",
            new Dictionary<string, object?> { ["id"] = objectId }, cancellationToken);
}
