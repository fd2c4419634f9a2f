/*
 * Persists the section and table layout through IDbBridge, one parameterised SQL statement per
 * step. Table names are compared by a key made by trimming and lower-casing. NameIsTakenAsync
 * checks that key against active tables in every section, and the create, rename and restore paths
 * write it next to the display name. Creation works out the position inside the INSERT and then
 * reads the row back by its new id, so the returned record carries the value the database chose.
 * Deleting a section or table first counts what still depends on it and only clears is_active when
 * anything does; every UPDATE here also bumps version.
 */
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Data.Stores;

/// <summary>SQLite edits to the table layout. A section that still has tables is left alone, and a table that a
/// document points at is only deactivated rather than deleted.</summary>
public sealed class SqliteTableConfigStore : ITableConfigStore
{
    private readonly IDbBridge _bridge;
    private readonly IIdGenerator _ids;

    public SqliteTableConfigStore(IDbBridge bridge, IIdGenerator ids)
    {
        _bridge = bridge;
        _ids = ids;
    }

    /// <summary>
    /// Trims, then lower-cases with invariant rules, so "  Bar 1 " and "bar 1" both give the key
    /// "bar 1" whatever the machine's culture.
    /// </summary>
    private static string Key(string name) => name.Trim().ToLowerInvariant();

    public async Task<bool> NameIsTakenAsync(string name, CancellationToken cancellationToken = default)
    {
        var result = await _bridge.QueryAsync("""
            SELECT COUNT(*) AS cnt FROM zalmevex_table
             WHERE is_active = 1 AND name_key = @name;
            """, new Dictionary<string, object?> { ["name"] = Key(name) }, cancellationToken).ConfigureAwait(false);
        // No row or a null count is read as 0, so the name counts as free. Inactive tables are
        // ignored, so a deactivated table's name can be used again.
        return (result.First?.GetInt64("cnt") ?? 0) > 0;
    }

    public async Task<SectionInfo> CreateSectionAsync(string name, CancellationToken cancellationToken = default)
    {
        var trimmed = name.Trim();
        // Checked after trimming, so a name made only of spaces is rejected just like an empty
        // one.
        if (trimmed.Length == 0) throw new ArgumentException("A section needs a name.", nameof(name));
        var id = _ids.NewId();
        // sort_order goes one past the highest over all sections, deactivated ones included. With
        // no sections it becomes -1 + 1 = 0; with a highest of 3 it becomes 4.
        await _bridge.ExecuteAsync("""
            INSERT INTO zalmevex_section (id, name, sort_order, is_active, version)
            SELECT @id, @name,
                   IFNULL((SELECT MAX(sort_order) FROM zalmevex_section), -1) + 1,
                   1, 1;
            """, new Dictionary<string, object?> { ["id"] = id, ["name"] = trimmed }, cancellationToken)
            .ConfigureAwait(false);
        // Read back because the order was computed inside the INSERT; if no row comes back the
        // order falls back to 0.
        var inserted = await _bridge.QueryAsync(
            "SELECT sort_order FROM zalmevex_section WHERE id = @id;",
            new Dictionary<string, object?> { ["id"] = id }, cancellationToken).ConfigureAwait(false);
        return new SectionInfo(id, trimmed, inserted.First?.GetInt32("sort_order") ?? 0);
    }

    /// <summary>
    /// Sections have no name key, so only the display name changes; an unknown id updates nothing
    /// and raises no error.
    /// </summary>
    public Task RenameSectionAsync(Guid sectionId, string name, CancellationToken cancellationToken = default) =>
        _bridge.ExecuteAsync("UPDATE zalmevex_section SET name = @name, version = version + 1 WHERE id = @id;",
            new Dictionary<string, object?> { ["name"] = name.Trim(), ["id"] = sectionId }, cancellationToken);

    /// <summary>Refuses to remove a section that still has tables. The removal itself is soft.</summary>
    public async Task<bool> DeleteSectionAsync(Guid sectionId, CancellationToken cancellationToken = default)
    {
        // Only active tables block removal; deactivated ones still filed under the section do not.
        // When any remain, false is returned and the section is left untouched.
        var left = await _bridge.QueryAsync(
            "SELECT COUNT(*) AS cnt FROM zalmevex_table WHERE section_id = @id AND is_active = 1;",
            new Dictionary<string, object?> { ["id"] = sectionId }, cancellationToken).ConfigureAwait(false);
        if ((left.First?.GetInt64("cnt") ?? 0) > 0) return false;
        await _bridge.ExecuteAsync(
            "UPDATE zalmevex_section SET is_active = 0, version = version + 1 WHERE id = @id;",
            new Dictionary<string, object?> { ["id"] = sectionId }, cancellationToken).ConfigureAwait(false);
        return true;
    }

    public async Task<TableInfo> CreateAsync(Guid sectionId, string name, bool isFixed, CancellationToken cancellationToken = default)
    {
        var trimmed = name.Trim();
        if (trimmed.Length == 0) throw new ArgumentException("A table needs a name.", nameof(name));
        var id = _ids.NewId();
        // grid_row is always 0 and grid_col is one past the largest column in the section,
        // inactive tables included. An empty section gives IFNULL(NULL, 0) + 1 = 1; columns 1, 2
        // and 4 give 5. Seats start at 0.
        await _bridge.ExecuteAsync("""
            INSERT INTO zalmevex_table (id, section_id, name, name_key, grid_row, grid_col, seats, is_active, is_fixed, version)
            SELECT @id, @section, @name, @key,
                   0, IFNULL((SELECT MAX(grid_col) FROM zalmevex_table WHERE section_id = @section), 0) + 1,
                   0, 1, @isFixed, 1;
            """, new Dictionary<string, object?>
        {
            ["id"] = id, ["section"] = sectionId, ["name"] = trimmed, ["key"] = Key(trimmed), ["isFixed"] = isFixed,
        }, cancellationToken).ConfigureAwait(false);
        // The new tile lands in the first free column, just off the right-hand end of the row.
        var inserted = await _bridge.QueryAsync("SELECT grid_row, grid_col FROM zalmevex_table WHERE id = @id;",
            new Dictionary<string, object?> { ["id"] = id }, cancellationToken).ConfigureAwait(false);
        // Position comes from the read-back; if it found nothing, both values fall back to 0.
        return new TableInfo(id, sectionId, trimmed,
            inserted.First?.GetInt32("grid_row") ?? 0, inserted.First?.GetInt32("grid_col") ?? 0, isFixed);
    }

    /// <summary>
    /// Name and key are both derived from the same input, so they stay in step; a clash with
    /// another table's name is not checked here.
    /// </summary>
    public Task RenameAsync(Guid tableId, string name, CancellationToken cancellationToken = default) =>
        _bridge.ExecuteAsync("UPDATE zalmevex_table SET name = @name, name_key = @key, version = version + 1 WHERE id = @id;",
            new Dictionary<string, object?> { ["name"] = name.Trim(), ["key"] = Key(name), ["id"] = tableId }, cancellationToken);

    /// <summary>Puts a removed table back, keeping the same id so anything kept elsewhere still points at it.</summary>
    public Task RestoreAsync(Guid tableId, Guid sectionId, string name, bool isFixed, CancellationToken cancellationToken = default) =>
        _bridge.ExecuteAsync("""
            INSERT INTO zalmevex_table (id, section_id, name, name_key, grid_row, grid_col, seats, is_active, is_fixed, version)
            VALUES (@id, @section, @name, @key, 0,
                    (SELECT IFNULL(MAX(grid_col), 0) + 1 FROM zalmevex_table WHERE section_id = @section),
                    0, 1, @isFixed, 1)
            ON CONFLICT (id) DO UPDATE
               SET is_active = 1, name = excluded.name, name_key = excluded.name_key,
                   version = zalmevex_table.version + 1;
            """, new Dictionary<string, object?>
            {
                ["id"] = tableId, ["section"] = sectionId, ["name"] = name.Trim(), ["key"] = Key(name), ["isFixed"] = isFixed,
            }, cancellationToken);

    /// <summary>Removes a table. One that a document points at is only deactivated, so the history that still
    /// hangs off it is not orphaned.</summary>
    public async Task<bool> DeleteAsync(Guid tableId, CancellationToken cancellationToken = default)
    {
        // Any document row that refers to the table keeps it, whatever the table's own active
        // flag.
        var held = await _bridge.QueryAsync("SELECT COUNT(*) AS cnt FROM document WHERE table_id = @id;",
            new Dictionary<string, object?> { ["id"] = tableId }, cancellationToken).ConfigureAwait(false);
        if ((held.First?.GetInt64("cnt") ?? 0) > 0)
        {
            // Soft path: the row stays, so the document rows still resolve, and false tells the
            // caller it was only deactivated.
            await _bridge.ExecuteAsync("UPDATE zalmevex_table SET is_active = 0, version = version + 1 WHERE id = @id;",
                new Dictionary<string, object?> { ["id"] = tableId }, cancellationToken).ConfigureAwait(false);
            return false;
        }
        // Reached only when no document refers to the table, so the row is removed outright and
        // true is returned.
        await _bridge.ExecuteAsync("DELETE FROM zalmevex_table WHERE id = @id;",
            new Dictionary<string, object?> { ["id"] = tableId }, cancellationToken).ConfigureAwait(false);
        return true;
    }
}
