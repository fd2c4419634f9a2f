/*
 * Persists kitchen tickets and their lines in SQLite through the injected bridge, and reads them
 * back for the kitchen view and for per-document status. A ticket counts as open while done_at is
 * null; SetDoneAsync sets or clears done_at and always resets acknowledged_at. AcknowledgeAsync
 * then stamps acknowledged_at only on done, unacknowledged tickets of a document. StatesAsync
 * reports only unacknowledged tickets, so acknowledging removes them from that status. Ticket
 * reads take two queries, headers first and then all their lines, joined in memory by ticket id.
 */
using System.Globalization;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Data.Stores;

/// <summary>SQLite implementation of <see cref="IKitchenTicketStore"/>: the server-side twin of the
/// printed kitchen ticket, backing the kitchen view.</summary>
public sealed class SqliteKitchenTicketStore : IKitchenTicketStore
{
    /// <summary>
    /// Shared column list for ReadAsync; acknowledged_at is not among them, so loaded tickets do
    /// not carry it.
    /// </summary>
    private const string Columns =
        "id, document_id, round, station_id, station_name, table_name, waiter_name, guests, note, "
        + "created_at, done_at";

    private readonly IDbBridge _bridge;

    /// <param name="bridge">The database bridge.</param>
    public SqliteKitchenTicketStore(IDbBridge bridge)
    {
        _bridge = bridge;
    }

    /// <inheritdoc />
    public Task AddAsync(KitchenTicket ticket, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(ticket);
        // The header insert comes first in the batch so each line row follows its ticket; done_at
        // is not written, so it takes whatever default the table gives it.
        var batch = new List<DbCommand>
        {
            new("INSERT INTO zalmevex_kitchen_ticket (id, document_id, round, station_id, station_name, table_name, waiter_name,\n                                  guests, note, created_at)\nVALUES (@id, @document, @round, @station, @stationName, @table, @waiter, @guests, @note, @at);",
                new Dictionary<string, object?>
                {
                    ["id"] = ticket.Id, ["document"] = ticket.DocumentId, ["round"] = ticket.Round,
                    ["station"] = ticket.StationId, ["stationName"] = ticket.StationName,
                    ["table"] = ticket.TableName, ["waiter"] = ticket.WaiterName, ["guests"] = ticket.Guests,
                    ["note"] = ticket.Note, ["at"] = ticket.CreatedAt
                }),
        };
        // Each line's position is its index in ticket.Lines, and reads order by position, so lines
        // come back in the order they were added. Quantity is stored as its integer Thousandths
        // and rebuilt the same way in ReadAsync.
        batch.AddRange(ticket.Lines.Select((line, i) => new DbCommand(
            "INSERT INTO zalmevex_kitchen_ticket_line (ticket_id, line_id, position, name, quantity, comment)\nVALUES (@ticket, @line, @position, @name, @quantity, @comment);",
            new Dictionary<string, object?>
            {
                ["ticket"] = ticket.Id, ["line"] = line.LineId, ["position"] = i, ["name"] = line.Name,
                ["quantity"] = line.Quantity.Thousandths, ["comment"] = line.Comment
            })));
        // Header and all line inserts go to the bridge in a single call.
        return _bridge.ExecuteBatchAsync(batch, cancellationToken);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<KitchenTicket>> OpenAsync(
        IReadOnlyCollection<long> stations, CancellationToken cancellationToken = default) =>
        ReadAsync($"done_at IS NULL AND station_id IN ({In(stations)}) ORDER BY created_at", cancellationToken);

    /// <inheritdoc />
    public Task<IReadOnlyList<KitchenTicket>> RecentlyDoneAsync(
        IReadOnlyCollection<long> stations, int count, CancellationToken cancellationToken = default) =>
        ReadAsync(
            $"done_at IS NOT NULL AND station_id IN ({In(stations)}) ORDER BY done_at DESC LIMIT {Math.Max(1, count)}",
            cancellationToken);

    /// <inheritdoc />
    public Task SetDoneAsync(Guid ticketId, DateTime? at, CancellationToken cancellationToken = default) =>
        _bridge.ExecuteAsync(
            "UPDATE zalmevex_kitchen_ticket SET done_at = @at, acknowledged_at = NULL WHERE id = @id;",
            new Dictionary<string, object?> { ["id"] = ticketId, ["at"] = at },
            cancellationToken);

    /// <inheritdoc />
    public Task ToggleLineAsync(Guid ticketId, Guid lineId, CancellationToken cancellationToken = default) =>
        _bridge.ExecuteAsync(
            "UPDATE zalmevex_kitchen_ticket_line SET crossed = 1 - crossed WHERE ticket_id = @ticket AND line_id = @line;",
            new Dictionary<string, object?> { ["ticket"] = ticketId, ["line"] = lineId },
            cancellationToken);

    /// <inheritdoc />
    public async Task<IReadOnlyList<KitchenState>> StatesAsync(
        IReadOnlyCollection<Guid> documents, CancellationToken cancellationToken = default)
    {
        // With no documents there is nothing to ask, so no query is run.
        if (documents.Count == 0)
            return Array.Empty<KitchenState>();
        var parameters = new Dictionary<string, object?>();
        // Builds one named parameter per document, binding each Guid rather than inlining it; two
        // documents give "@d0,@d1" with d0 and d1 in the dictionary.
        var names = documents.Select((d, i) => { parameters["d" + i] = d; return "@d" + i; }).ToList();
        var result = await _bridge.QueryAsync(
            "SELECT document_id, station_name, done_at IS NOT NULL AS done\n  FROM zalmevex_kitchen_ticket\n WHERE acknowledged_at IS NULL AND document_id IN (" + string.Join(',', names)
            + ")\n ORDER BY created_at;",
            parameters,
            cancellationToken).ConfigureAwait(false);
        // The done column is the SQL expression done_at IS NOT NULL. A missing document id or
        // station name maps to Guid.Empty or an empty string rather than null.
        return result.Rows.Select(r => new KitchenState(
            r.GetGuid("document_id") ?? Guid.Empty, r.GetString("station_name") ?? string.Empty,
            r.GetBoolean("done"))).ToList();
    }

    /// <inheritdoc />
    public Task AcknowledgeAsync(Guid documentId, DateTime at, CancellationToken cancellationToken = default) =>
        _bridge.ExecuteAsync(
            "UPDATE zalmevex_kitchen_ticket SET acknowledged_at = @at WHERE document_id = @document AND done_at IS NOT NULL AND acknowledged_at IS NULL;",
            new Dictionary<string, object?> { ["document"] = documentId, ["at"] = at },
            cancellationToken);

    /// <summary>
    /// Station ids are inlined into the SQL text as invariant-culture numbers, so {3, 7} gives
    /// "3,7". An empty set gives "-1", keeping "IN (-1)" valid and matching only a station with id
    /// -1. RecentlyDoneAsync also clamps its LIMIT to at least 1, so a count of 0 returns one
    /// ticket.
    /// </summary>
    private static string In(IReadOnlyCollection<long> stations) =>
        stations.Count == 0
            ? "-1"
            : string.Join(',', stations.Select(s => s.ToString(CultureInfo.InvariantCulture)));

    /// <summary>
    /// The where argument is spliced into the SQL as raw text and may carry ORDER BY and LIMIT,
    /// which set the order of the returned list.
    /// </summary>
    private async Task<IReadOnlyList<KitchenTicket>> ReadAsync(string where, CancellationToken cancellationToken)
    {
        var tickets = await _bridge.QueryAsync(
            $"SELECT {Columns} FROM zalmevex_kitchen_ticket WHERE {where};",
            null,
            cancellationToken).ConfigureAwait(false);
        // No tickets means no line query is needed.
        if (tickets.Rows.Count == 0)
            return Array.Empty<KitchenTicket>();

        // Ids keep the ticket row order; a null id becomes Guid.Empty.
        var ids = tickets.Rows.Select(r => r.GetGuid("id") ?? Guid.Empty).ToList();
        var parameters = new Dictionary<string, object?>();
        var placeholders = ids
            .Select((id, i) => { parameters["t" + i] = id; return "@t" + i; })
            .ToList();
        var lines = await _bridge.QueryAsync(
            "SELECT ticket_id, line_id, name, quantity, comment, crossed FROM zalmevex_kitchen_ticket_line WHERE ticket_id IN ("
            + string.Join(',', placeholders) + ") ORDER BY position;",
            parameters,
            cancellationToken).ConfigureAwait(false);
        // ToLookup keeps source order within each key, so every ticket's lines stay in the
        // position order from the query.
        var linesByTicket = lines.Rows.ToLookup(
            r => r.GetGuid("ticket_id") ?? Guid.Empty,
            r => new KitchenTicketLine(
                r.GetGuid("line_id") ?? Guid.Empty,
                r.GetString("name") ?? string.Empty,
                new Quantity(r.GetInt64("quantity") ?? 0),
                r.GetString("comment"),
                r.GetBoolean("crossed")));

        // Indexing the lookup with an id that has no lines yields an empty sequence, so such a
        // ticket gets an empty line list rather than an error. Guests, note and done_at stay
        // nullable; other missing values fall back to zero, empty or DateTime.MinValue.
        return tickets.Rows.Select(r =>
        {
            var id = r.GetGuid("id") ?? Guid.Empty;
            return new KitchenTicket(
                id,
                r.GetGuid("document_id") ?? Guid.Empty,
                r.GetInt32("round") ?? 0,
                r.GetInt64("station_id") ?? 0L,
                r.GetString("station_name") ?? string.Empty,
                r.GetString("table_name") ?? string.Empty,
                r.GetString("waiter_name") ?? string.Empty,
                r.GetInt32("guests"),
                r.GetString("note"),
                r.GetDateTime("created_at") ?? DateTime.MinValue,
                r.GetDateTime("done_at"),
                linesByTicket[id].ToList());
        }).ToList();
    }
}
