/*
 * Appends one audit_log row per WriteAsync call. Row id, timestamp and terminal come from the
 * injected id generator, clock and the terminal id fixed at construction, so callers supply only
 * the action, the optional entity, user and approver, and the payload.
 */
using System.Text.Json;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Data.Stores;

/// <summary>Ревизиски дневник на касата во табелата audit_log.</summary>
public sealed class SqliteAuditLog : IAuditLog
{
    private readonly IDbBridge _bridge;
    private readonly IIdGenerator _ids;
    private readonly IClock _clock;
    /// <summary>
    /// One instance stamps every row with the same terminal.
    /// </summary>
    private readonly Guid _terminalId;

    public SqliteAuditLog(IDbBridge bridge, IIdGenerator ids, IClock clock, Guid terminalId)
    {
        _bridge = bridge;
        _ids = ids;
        _clock = clock;
        _terminalId = terminalId;
    }

    /// <summary>
    /// The bridge task is returned without awaiting, so failures surface when the caller awaits it.
    /// The payload is serialised with default System.Text.Json options, and a null payload is
    /// stored as NULL.
    /// </summary>
    public Task WriteAsync(string action, string? entity = null, string? entityId = null,
        long? userId = null, long? approverUserId = null, object? data = null, CancellationToken cancellationToken = default)
        => _bridge.ExecuteAsync(
            """
            INSERT INTO audit_log (id, at, terminal_id, user_id, approver_user_id, action, entity, entity_id, data_json)
            VALUES (@id, @at, @terminalId, @userId, @approverUserId, @action, @entity, @entityId, @data);
            """,
            new Dictionary<string, object?>
            {
                ["id"] = _ids.NewId(),
                ["at"] = _clock.Now,
                ["terminalId"] = _terminalId,
                ["userId"] = userId,
                ["approverUserId"] = approverUserId,
                ["action"] = action,
                ["entity"] = entity,
                ["entityId"] = entityId,
                ["data"] = data == null ? null : JsonSerializer.Serialize(data),
            },
            cancellationToken);
}
