/*
 * Stores the local side of table calls: one QR token per table, call rows merged from the remote
 * side, and outbox rows that announce new tokens and handled calls. TokenForAsync returns a
 * table's token or creates one. MergeAsync folds a batch of remote calls into table_call.
 * OpenAsync lists unhandled calls by joining calls to tables through their token. HandleAsync
 * closes a table's open calls and queues one outbox message per call. The QR created_at and the
 * call timestamps are written through Text, so OpenAsync can parse them back with the same Format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Data.Stores;

/// <summary>
/// Çağrı tablolarının Zemin'deki hâli: kendi QR karesi
/// (<c>zalmevex_table_qr</c>), masadan gelen çağrılar (<c>table_call</c>) ve
/// giden "tamam" bildirimleri (outbox).
/// </summary>
public sealed class SqliteTableCallStore : ITableCallStore
{
    /// <summary>
    /// The format is shared by Text and the parse in OpenAsync and keeps whole seconds only. It is
    /// fixed-width and starts with the year, so ordering these strings as text also orders them in
    /// time.
    /// </summary>
    private const string Format = "yyyy-MM-dd HH:mm:ss";

    private readonly IDbBridge _bridge;
    private readonly IIdGenerator _ids;

    public SqliteTableCallStore(IDbBridge bridge, IIdGenerator ids)
    {
        _bridge = bridge;
        _ids = ids;
    }

    /// <summary>
    /// InvariantCulture keeps the separators fixed no matter what the machine's locale is.
    /// </summary>
    private static string Text(DateTime moment) =>
        moment.ToString(Format, CultureInfo.InvariantCulture);

    public async Task<string> TokenForAsync(Guid tableId, string token, DateTime at, CancellationToken cancellationToken = default)
    {
        // A stored non-empty token wins and the token passed in is ignored. A missing or empty one
        // falls through to creating a new row.
        var existing = (await _bridge.QueryAsync(
                "SELECT token FROM zalmevex_table_qr WHERE table_id = @table;",
                new Dictionary<string, object?> { ["table"] = tableId }, cancellationToken)
            .ConfigureAwait(false)).First?.GetString("token");
        if (existing is { Length: > 0 })
        {
            return existing;
        }
        // The table name is needed only for the outbox payload. A missing table gives an empty
        // name.
        var name = (await _bridge.QueryAsync(
                "SELECT name FROM zalmevex_table WHERE id = @table;",
                new Dictionary<string, object?> { ["table"] = tableId }, cancellationToken)
            .ConfigureAwait(false)).First?.GetString("name") ?? string.Empty;
        // Both inserts go in one batch. The outbox row has priority 50, the token as entity_id and
        // a JSON payload with token and table name. Its created_at gets the raw DateTime rather
        // than Text.
        await _bridge.ExecuteBatchAsync(new[]
        {
            new DbCommand(
                "INSERT INTO zalmevex_table_qr (table_id, token, created_at) VALUES (@table, @token, @at);",
                new Dictionary<string, object?> { ["table"] = tableId, ["token"] = token, ["at"] = Text(at) }),
            // Yeni kare, masa adıyla birlikte outbox üzerinden karşıya bildirilir.
            new DbCommand(
                """
                INSERT INTO outbox (id, entity_type, entity_id, priority, payload_json, status, created_at)
                VALUES (@id, 'TableQr', @token, 50, @payload, 'Pending', @at);
                """,
                new Dictionary<string, object?>
                {
                    ["id"] = _ids.NewId(),
                    ["token"] = token,
                    ["payload"] = JsonSerializer.Serialize(new { token, table = name }),
                    ["at"] = at,
                }),
        }, cancellationToken).ConfigureAwait(false);
        return token;
    }

    public async Task<bool> MergeAsync(IReadOnlyList<RemoteTableCall> calls, CancellationToken cancellationToken = default)
    {
        // An empty batch returns false without touching the database.
        if (calls.Count == 0)
        {
            return false;
        }

        // All known remote ids are loaded into a set, with a NULL remote_id read as 0.
        var known = (await _bridge.QueryAsync("SELECT remote_id FROM table_call;", cancellationToken: cancellationToken)
            .ConfigureAwait(false)).Rows
            .Select(r => r.GetInt64("remote_id") ?? 0)
            .ToHashSet();
        var write = new List<DbCommand>();
        var arrived = false;
        foreach (var call in calls)
        {
            if (!known.Contains(call.Id))
            {
                // Yalnızca henüz karşılanmamış yeni çağrı "geldi" sayılır.
                arrived |= call.HandledAt is null;
                // Any kind other than "bill" is stored as "waiter". An unhandled call stores NULL
                // in handled_at.
                write.Add(new DbCommand(
                    """
                    INSERT INTO table_call (remote_id, token, table_name, kind, called_at, handled_at)
                    VALUES (@id, @token, @table, @kind, @at, @handled);
                    """,
                    new Dictionary<string, object?>
                    {
                        ["id"] = call.Id,
                        ["token"] = call.Token,
                        ["table"] = call.Table,
                        ["kind"] = call.Kind == "bill" ? "bill" : "waiter",
                        ["at"] = Text(call.At),
                        ["handled"] = call.HandledAt is { } done ? Text(done) : null,
                    }));
            }
            else if (call.HandledAt is { } done)
            {
                // Yerelde açık ama uzakta karşılanmış — uzağa uy.
                write.Add(new DbCommand(
                    "UPDATE table_call SET handled_at = @at WHERE remote_id = @id AND handled_at IS NULL;",
                    new Dictionary<string, object?> { ["id"] = call.Id, ["at"] = Text(done) }));
            }
        }
        // The batch is sent only when something changed. The return value reflects new unhandled
        // calls only, not updates to existing ones.
        if (write.Count > 0)
        {
            await _bridge.ExecuteBatchAsync(write, cancellationToken).ConfigureAwait(false);
        }
        return arrived;
    }

    public async Task<IReadOnlyList<OpenTableCall>> OpenAsync(CancellationToken cancellationToken = default)
    {
        // The inner join leaves out calls whose token has no row in zalmevex_table_qr.
        var result = await _bridge.QueryAsync(
                """
                SELECT q.table_id, c.kind, c.called_at
                  FROM table_call c
                  JOIN zalmevex_table_qr q ON q.token = c.token
                 WHERE c.handled_at IS NULL
                 ORDER BY c.called_at;
                """, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        var list = new List<OpenTableCall>();
        // A NULL kind falls back to "waiter", and a called_at that does not match Format becomes
        // default(DateTime).
        list.AddRange(result.Rows.Select(r => new OpenTableCall(
            r.GetGuid("table_id") ?? Guid.Empty,
            r.GetString("kind") ?? "waiter",
            DateTime.TryParseExact(r.GetString("called_at"), Format, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var parsed)
                ? parsed
                : default)));
        return list;
    }

    public async Task<IReadOnlyList<long>> HandleAsync(Guid tableId, DateTime at, CancellationToken cancellationToken = default)
    {
        var rows = await _bridge.QueryAsync(
                """
                SELECT c.remote_id FROM table_call c JOIN zalmevex_table_qr q ON q.token = c.token
                 WHERE q.table_id = @table AND c.handled_at IS NULL;
                """,
                new Dictionary<string, object?> { ["table"] = tableId }, cancellationToken)
            .ConfigureAwait(false);
        // NULL or non-positive ids are dropped. If none remain, the empty list returns with no
        // writes.
        var ids = rows.Rows.Select(r => r.GetInt64("remote_id") ?? 0).Where(id => id > 0).ToList();
        if (ids.Count == 0)
        {
            return ids;
        }
        var write = new List<DbCommand>();
        // Each call gets two commands: one stamps handled_at and the other queues a
        // TableCallHandled outbox row. That row has priority 5, an empty JSON payload, the remote
        // id as invariant text, and its own id from the generator.
        foreach (var id in ids)
        {
            write.Add(new DbCommand(
                "UPDATE table_call SET handled_at = @at WHERE remote_id = @id;",
                new Dictionary<string, object?> { ["id"] = id, ["at"] = Text(at) }));
            write.Add(new DbCommand(
                """
                INSERT INTO outbox (id, entity_type, entity_id, priority, payload_json, status, created_at)
                VALUES (@outboxId, 'TableCallHandled', @id, 5, '{}', 'Pending', @at);
                """,
                new Dictionary<string, object?>
                {
                    ["outboxId"] = _ids.NewId(),
                    ["id"] = id.ToString(CultureInfo.InvariantCulture),
                    ["at"] = at,
                }));
        }
        // All updates and outbox rows go in one batch, and the handled remote ids are returned to
        // the caller.
        await _bridge.ExecuteBatchAsync(write, cancellationToken).ConfigureAwait(false);
        return ids;
    }
}
