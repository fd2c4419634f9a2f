/*
 * Keeps one zalmevex_table_state row per table, written with upserts keyed on table_id. Each
 * setter creates the row on first use and otherwise changes only its own columns. Free text passes
 * through Clean before it is stored, and every write stamps updated_at from the injected clock.
 * Readers map rows to TableMemo, and StartServiceAsync reuses GetAsync to return the note it has
 * just written.
 */
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Data.Stores;

/// <summary>SQLite memos for tables: the "note" the owner writes by hand, and a reservation that turns into one.</summary>
public sealed class SqliteTableStateStore : ITableStateStore
{
    private readonly IDbBridge _bridge;
    private readonly IClock _clock;

    public SqliteTableStateStore(IDbBridge bridge, IClock clock) { _bridge = bridge; _clock = clock; }

    /// <summary>Short enough to read on the small widget each tile has.</summary>
    public const int MaxNoteLength = 200;

    public async Task<IReadOnlyList<TableMemo>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        // A row whose note, reserved name and reserved time are all null is left out, even if a
        // reservation comment is still stored, so cleared rows do not surface.
        var result = await _bridge.QueryAsync("""
            SELECT table_id, note, reserved_name, reserved_time, reserved_comment FROM zalmevex_table_state
             WHERE note IS NOT NULL OR reserved_name IS NOT NULL OR reserved_time IS NOT NULL;
            """, null, cancellationToken).ConfigureAwait(false);
        return result.Rows.Select(Map).ToList();
    }

    public async Task<TableMemo?> GetAsync(Guid tableId, CancellationToken cancellationToken = default)
    {
        var result = await _bridge.QueryAsync("""
            SELECT table_id, note, reserved_name, reserved_time, reserved_comment FROM zalmevex_table_state
             WHERE table_id = @id;
            """, new Dictionary<string, object?> { ["id"] = tableId }, cancellationToken).ConfigureAwait(false);
        // A table with no state row gives null rather than an empty memo.
        return result.First is { } row ? Map(row) : null;
    }

    /// <summary>
    /// On conflict only note and updated_at are overwritten, so a reservation on the same row
    /// survives; null or blank input clears the note.
    /// </summary>
    public Task SetNoteAsync(Guid tableId, string? note, CancellationToken cancellationToken = default) =>
        _bridge.ExecuteAsync("""
            INSERT INTO zalmevex_table_state (table_id, note, updated_at) VALUES (@id, @note, @at)
            ON CONFLICT (table_id) DO UPDATE SET note = excluded.note, updated_at = excluded.updated_at;
            """, new Dictionary<string, object?>
            {
                ["id"] = tableId, ["note"] = Clean(note, MaxNoteLength), ["at"] = _clock.Now,
            }, cancellationToken);

    /// <summary>
    /// The name is cut to 80 characters and the time to 20. The time is kept as cleaned text, not
    /// parsed, and the note column is left as it was.
    /// </summary>
    public Task SetReservationAsync(Guid tableId, string name, string time, string? comment, CancellationToken cancellationToken = default) =>
        _bridge.ExecuteAsync("""
            INSERT INTO zalmevex_table_state (table_id, reserved_name, reserved_time, reserved_comment, updated_at)
            VALUES (@id, @name, @time, @comment, @at)
            ON CONFLICT (table_id) DO UPDATE
               SET reserved_name = excluded.reserved_name, reserved_time = excluded.reserved_time,
                   reserved_comment = excluded.reserved_comment, updated_at = excluded.updated_at;
            """, new Dictionary<string, object?>
            {
                ["id"] = tableId, ["name"] = Clean(name, 80), ["time"] = Clean(time, 20),
                ["comment"] = Clean(comment, MaxNoteLength), ["at"] = _clock.Now,
            }, cancellationToken);

    /// <summary>
    /// A plain UPDATE: a table with no state row stays without one, and nothing fails.
    /// </summary>
    public Task ClearReservationAsync(Guid tableId, CancellationToken cancellationToken = default) =>
        _bridge.ExecuteAsync("""
            UPDATE zalmevex_table_state
               SET reserved_name = NULL, reserved_time = NULL, reserved_comment = NULL, updated_at = @at
             WHERE table_id = @id;
            """, new Dictionary<string, object?> { ["id"] = tableId, ["at"] = _clock.Now }, cancellationToken);

    /// <summary>Opening a reserved table empties the reservation and puts its comment on record as the visit's note,
    /// in one statement, then reads the note back.</summary>
    public async Task<string?> StartServiceAsync(Guid tableId, CancellationToken cancellationToken = default)
    {
        // SQLite evaluates every SET expression against the row as it was before the update, so
        // note receives the old comment before the same statement nulls it. A reservation with no
        // comment therefore clears any existing note.
        await _bridge.ExecuteAsync("""
            UPDATE zalmevex_table_state
               SET note = reserved_comment,
                   reserved_name = NULL, reserved_time = NULL, reserved_comment = NULL,
                   updated_at = @at
             WHERE table_id = @id;
            """, new Dictionary<string, object?> { ["id"] = tableId, ["at"] = _clock.Now }, cancellationToken)
            .ConfigureAwait(false);
        // Gives null when the table has no state row or the reservation had no comment.
        var memo = await GetAsync(tableId, cancellationToken).ConfigureAwait(false);
        return memo?.Note;
    }

    /// <summary>Blank input clears the field instead of storing whitespace the screen would still draw a line for.</summary>
    private static string? Clean(string? text, int max)
    {
        // Null, empty and whitespace-only input all become null.
        if (string.IsNullOrWhiteSpace(text)) return null;
        var trimmed = text.Trim();
        // Cuts the trimmed text, so with max 200 a 250-character note keeps its first 200
        // characters; the slice counts UTF-16 code units.
        return trimmed.Length <= max ? trimmed : trimmed[..max];
    }

    /// <summary>
    /// A missing table_id maps to Guid.Empty.
    /// </summary>
    private static TableMemo Map(DbRow row) => new(
        row.GetGuid("table_id") ?? Guid.Empty, row.GetString("note"),
        row.GetString("reserved_name"), row.GetString("reserved_time"), row.GetString("reserved_comment"));
}
