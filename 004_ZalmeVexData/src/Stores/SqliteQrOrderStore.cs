using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Data.Stores;

/// <summary>
/// IQrOrderStore over zalmevex_qr_order: the orders guests sent from a table's QR code, with the
/// state this till moved them to. queued marks a local change still to be passed on.
/// </summary>
public sealed class SqliteQrOrderStore : IQrOrderStore
{
    private const string Columns = "id, token, table_name, lines_json, total_minor, status, created_at, claimed_by, document_id";

    private readonly IDbBridge _bridge;

    public SqliteQrOrderStore(IDbBridge bridge)
    {
        _bridge = bridge;
    }

    /// <summary>
    /// A new order is added; a known one takes the remote state only when that state is newer than
    /// the one stored. True when at least one new order came in.
    /// </summary>
    public async Task<bool> MergeAsync(IReadOnlyList<RemoteQrOrder> orders, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(orders);
        var commands = new List<DbCommand>();
        foreach (var o in orders)
        {
            var values = new Dictionary<string, object?>
            {
                ["id"] = o.Id, ["token"] = o.Token, ["table"] = o.Table, ["lines"] = o.LinesJson, ["total"] = o.TotalMinor,
                ["status"] = o.Status, ["createdAt"] = o.CreatedAt, ["statusAt"] = o.StatusAt, ["by"] = o.By, ["reason"] = o.Reason,
            };
            commands.Add(new DbCommand(
                "INSERT INTO zalmevex_qr_order (id, token, table_name, lines_json, total_minor, status, created_at, status_at, claimed_by, reason)\n" +
                "VALUES (@id, @token, @table, @lines, @total, @status, @createdAt, @statusAt, @by, @reason)\nON CONFLICT (id) DO NOTHING;",
                values));
            commands.Add(new DbCommand(
                "UPDATE zalmevex_qr_order SET lines_json = @lines, total_minor = @total, status = @status, status_at = @statusAt,\n" +
                "       claimed_by = @by, reason = @reason\n WHERE id = @id AND @statusAt > IFNULL(status_at, '');",
                values));
        }
        var results = await _bridge.ExecuteBatchAsync(commands, cancellationToken).ConfigureAwait(false);
        // Every other result is an insert; one that added a row brought a new order.
        return results.Where((_, i) => i % 2 == 0).Any(r => r.AffectedRows > 0);
    }

    /// <summary>The orders still waiting ("sent") or being prepared ("confirmed"), oldest first.</summary>
    public async Task<IReadOnlyList<QrOrder>> ActiveAsync(CancellationToken cancellationToken = default)
    {
        var result = await _bridge.QueryAsync(
            $"SELECT {Columns} FROM zalmevex_qr_order WHERE status IN ('sent', 'confirmed') ORDER BY created_at, id;",
            null, cancellationToken).ConfigureAwait(false);
        return [.. result.Rows.Select(Map)];
    }

    public async Task<QrOrder?> GetAsync(long id, CancellationToken cancellationToken = default)
    {
        var result = await _bridge.QueryAsync(
            $"SELECT {Columns} FROM zalmevex_qr_order WHERE id = @id;",
            new Dictionary<string, object?> { ["id"] = id }, cancellationToken).ConfigureAwait(false);
        return result.First is { } row ? Map(row) : null;
    }

    /// <summary>
    /// Moves the order from state from to state to, only while it is still in from; a null
    /// linesJson keeps the lines it has.
    /// </summary>
    public Task ClaimAsync(long id, string from, string to, string by, string reason, string linesJson, DateTime at, bool queue,
        CancellationToken cancellationToken = default) =>
        _bridge.ExecuteAsync(
            "UPDATE zalmevex_qr_order SET status = @to, claimed_by = @by, reason = @reason, lines_json = IFNULL(@lines, lines_json),\n" +
            "       status_at = @at, queued = @queue\n WHERE id = @id AND status = @from;",
            new Dictionary<string, object?>
            {
                ["id"] = id, ["from"] = from, ["to"] = to, ["by"] = by, ["reason"] = reason, ["lines"] = linesJson, ["at"] = at, ["queue"] = queue,
            },
            cancellationToken);

    /// <summary>The order was taken onto a bill: confirmed, with the bill and the lines it got.</summary>
    public Task ConfirmedAsync(long id, Guid documentId, string by, string linesJson, DateTime at, CancellationToken cancellationToken = default) =>
        _bridge.ExecuteAsync(
            "UPDATE zalmevex_qr_order SET status = 'confirmed', document_id = @document, claimed_by = @by,\n" +
            "       lines_json = IFNULL(@lines, lines_json), status_at = @at, queued = 1\n WHERE id = @id;",
            new Dictionary<string, object?> { ["id"] = id, ["document"] = documentId, ["by"] = by, ["lines"] = linesJson, ["at"] = at },
            cancellationToken);

    /// <summary>The order's queued change has been passed on.</summary>
    public Task ReleaseAsync(long id, CancellationToken cancellationToken = default) =>
        _bridge.ExecuteAsync(
            "UPDATE zalmevex_qr_order SET queued = 0 WHERE id = @id;",
            new Dictionary<string, object?> { ["id"] = id }, cancellationToken);

    private static QrOrder Map(DbRow row) => new(
        row.GetInt64("id") ?? 0,
        row.GetString("token") ?? string.Empty,
        row.GetString("table_name") ?? string.Empty,
        row.GetString("lines_json") ?? "[]",
        row.GetInt64("total_minor") ?? 0,
        row.GetString("status") ?? string.Empty,
        row.GetDateTime("created_at") ?? DateTime.MinValue,
        row.GetString("claimed_by"),
        row.GetGuid("document_id"));
}
