/*
 * Records work shifts in zalmevex_work_shift, writing clock times through Text and reading them
 * back through Read with one fixed format, so stored text round-trips. Every reader shares the
 * Select query, which joins md_user for a name, and Map turns each row into a WorkShift. A shift
 * is open while clock_out is null. OpenAsync inserts one, CloseAsync fills clock_out only once,
 * and CorrectAsync may rewrite either time.
 */
using System.Globalization;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Data.Stores;

/// <summary>Clock-in and clock-out history for people who are not making sales.
///
/// Times are stored as they are meant to be read, in local time, as text. Sorting stays correct because the text is
/// zero-padded with the year first.</summary>
public sealed class SqliteWorkShiftStore : IWorkShiftStore
{
    /// <summary>
    /// Also used for parsing, so if the format changes, rows already stored no longer parse in Read
    /// and come back as null.
    /// </summary>
    private const string Format = "yyyy-MM-dd HH:mm:ss";
    private readonly IDbBridge _bridge;
    private readonly IIdGenerator _ids;

    private const string Select = """
        SELECT s.id, s.user_id, s.clock_in, s.clock_out, s.closed_by, s.note, u.display_name, u.username
          FROM zalmevex_work_shift s
          LEFT JOIN md_user u ON u.id = s.user_id
        """;

    public SqliteWorkShiftStore(IDbBridge bridge, IIdGenerator ids) { _bridge = bridge; _ids = ids; }

    private static string Text(DateTime moment) => moment.ToString(Format, CultureInfo.InvariantCulture);

    /// <summary>
    /// Null, or text not in exactly this format, gives null instead of throwing.
    /// </summary>
    private static DateTime? Read(string? text)
    {
        return DateTime.TryParseExact(text, Format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed : null;
    }

    /// <summary>
    /// The name falls back from display_name to username to empty; an unreadable clock_in becomes
    /// DateTime's default value.
    /// </summary>
    private static WorkShift Map(DbRow row) => new(
        row.GetGuid("id") ?? Guid.Empty,
        row.GetInt64("user_id") ?? 0,
        row.GetString("display_name") ?? row.GetString("username") ?? string.Empty,
        Read(row.GetString("clock_in")) ?? default,
        Read(row.GetString("clock_out")),
        row.GetInt64("closed_by"),
        row.GetString("note"));

    public async Task<WorkShift?> GetOpenAsync(long userId, CancellationToken cancellationToken = default)
    {
        // If the user has several open shifts, the one with the latest clock-in is returned.
        var result = await _bridge.QueryAsync(
            Select + " WHERE s.user_id = @user AND s.clock_out IS NULL ORDER BY s.clock_in DESC LIMIT 1;",
            new Dictionary<string, object?> { ["user"] = userId }, cancellationToken).ConfigureAwait(false);
        return result.First is { } row ? Map(row) : null;
    }

    public async Task<WorkShift> OpenAsync(long userId, DateTime at, CancellationToken cancellationToken = default)
    {
        // The id comes from the injected generator, so it is known before the insert and can be
        // returned without a read.
        var id = _ids.NewId();
        await _bridge.ExecuteAsync("""
            INSERT INTO zalmevex_work_shift (id, user_id, clock_in) VALUES (@id, @user, @at);
            """, new Dictionary<string, object?>
        {
            ["id"] = id, ["user"] = userId, ["at"] = Text(at),
        }, cancellationToken).ConfigureAwait(false);
        // There is no DbRow to read the completed record back from, so the value is reconstructed from what went in.
        return new WorkShift(id, userId, string.Empty, at, null, null, null);
    }

    /// <summary>
    /// The clock_out IS NULL guard makes a second close a no-op, and COALESCE keeps the stored note
    /// when note is null.
    /// </summary>
    public Task CloseAsync(Guid shiftId, DateTime at, long? closedBy, string? note, CancellationToken cancellationToken = default) =>
        _bridge.ExecuteAsync("""
            UPDATE zalmevex_work_shift
               SET clock_out = @at, closed_by = @by, note = COALESCE(@note, note), version = version + 1
             WHERE id = @id AND clock_out IS NULL;
            """, new Dictionary<string, object?>
        {
            ["id"] = shiftId, ["at"] = Text(at), ["by"] = closedBy, ["note"] = note,
        }, cancellationToken);

    /// <summary>
    /// Unlike close, this applies whether or not the shift is open. Both times are replaced, a null
    /// clockOut reopens the shift, and note is overwritten even with null. closed_by keeps any
    /// existing value and takes correctedBy only when it was empty.
    /// </summary>
    public Task CorrectAsync(Guid shiftId, DateTime clockIn, DateTime? clockOut, long correctedBy, string? note,
        CancellationToken cancellationToken = default) =>
        _bridge.ExecuteAsync("""
            UPDATE zalmevex_work_shift
               SET clock_in = @in, clock_out = @out, closed_by = COALESCE(closed_by, @by), note = @note,
                   version = version + 1
             WHERE id = @id;
            """, new Dictionary<string, object?>
        {
            ["id"] = shiftId, ["in"] = Text(clockIn), ["out"] = clockOut is { } when ? Text(when) : null,
            ["by"] = correctedBy, ["note"] = note,
        }, cancellationToken);

    public async Task<IReadOnlyList<WorkShift>> GetAsync(DateTime from, DateTime to, CancellationToken cancellationToken = default)
    {
        // Half-open range on clock_in, compared as text, which works because the format sorts the
        // same way as the times. One day's shifts run from midnight up to, but not including, the
        // next midnight.
        var result = await _bridge.QueryAsync(
            Select + " WHERE s.clock_in >= @from AND s.clock_in < @to ORDER BY u.display_name, s.clock_in;",
            new Dictionary<string, object?>
        {
            ["from"] = Text(from), ["to"] = Text(to),
        }, cancellationToken).ConfigureAwait(false);
        return result.Rows.Select(Map).ToList();
    }
}
