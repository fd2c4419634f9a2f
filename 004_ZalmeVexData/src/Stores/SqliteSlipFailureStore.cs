/*
 * Keeps a record of each slip that could not be delivered to a station, grouped by document, and
 * marks those records resolved later. A failure stays open while its resolved_at column is NULL.
 * AddAsync writes rows without that column, OpenAsync and DocumentsWithOpenAsync read only rows
 * where it is NULL, and ResolveAsync fills it in. All SQL goes through the injected bridge with
 * named parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Data.Stores;

/// <summary>Fiş iletilemediği kaydının kalıcı hâli.</summary>
public sealed class SqliteSlipFailureStore : ISlipFailureStore
{
    private readonly IDbBridge _bridge;

    public SqliteSlipFailureStore(IDbBridge bridge)
    {
        _bridge = bridge;
    }

    public Task AddAsync(SlipFailure failure, CancellationToken cancellationToken = default)
    {
        // A null failure throws before any SQL runs. Because resolved_at is left out of the column
        // list, each new row starts out open.
        ArgumentNullException.ThrowIfNull(failure);
        return _bridge.ExecuteAsync(
            """
            INSERT INTO zalmevex_slip_failure (id, document_id, round, station_id, station_name, message, failed_at)
            VALUES (@id, @document, @round, @station, @name, @message, @at);
            """,
            new Dictionary<string, object?>
            {
                ["id"] = failure.Id,
                ["document"] = failure.DocumentId,
                ["round"] = failure.Round,
                ["station"] = failure.StationId,
                ["name"] = failure.StationName,
                ["message"] = failure.Message,
                ["at"] = failure.FailedAt,
            }, cancellationToken);
    }

    public async Task<IReadOnlyList<SlipFailure>> OpenAsync(Guid documentId, CancellationToken cancellationToken = default)
    {
        // Only unresolved rows for the given document are returned, oldest first by failed_at.
        var result = await _bridge.QueryAsync(
                """
                SELECT id, document_id, round, station_id, station_name, message, failed_at
                  FROM zalmevex_slip_failure
                 WHERE document_id = @document AND resolved_at IS NULL
                 ORDER BY failed_at;
                """,
                new Dictionary<string, object?> { ["document"] = documentId },
                cancellationToken)
            .ConfigureAwait(false);
        var list = new List<SlipFailure>();
        // NULL columns map to fallbacks: Guid.Empty for ids, 0 for round, empty strings and
        // DateTime.MinValue. station_id is passed on as read, with no fallback.
        list.AddRange(result.Rows.Select(r => new SlipFailure(
            r.GetGuid("id") ?? Guid.Empty,
            r.GetGuid("document_id") ?? Guid.Empty,
            r.GetInt32("round") ?? 0,
            r.GetInt64("station_id"),
            r.GetString("station_name") ?? string.Empty,
            r.GetString("message") ?? string.Empty,
            r.GetDateTime("failed_at") ?? DateTime.MinValue)));
        return list;
    }

    public async Task<IReadOnlySet<Guid>> DocumentsWithOpenAsync(CancellationToken cancellationToken = default)
    {
        var result = await _bridge.QueryAsync(
                "SELECT DISTINCT document_id FROM zalmevex_slip_failure WHERE resolved_at IS NULL;",
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        // A NULL document_id ends up as Guid.Empty in the returned set.
        return result.Rows.Select(r => r.GetGuid("document_id") ?? Guid.Empty).ToHashSet();
    }

    /// <summary>
    /// The resolved_at IS NULL guard keeps the first resolution time. Calling again for a resolved
    /// or unknown id changes no rows.
    /// </summary>
    public Task ResolveAsync(Guid failureId, DateTime at, CancellationToken cancellationToken = default) =>
        _bridge.ExecuteAsync(
            "UPDATE zalmevex_slip_failure SET resolved_at = @at WHERE id = @id AND resolved_at IS NULL;",
            new Dictionary<string, object?> { ["id"] = failureId, ["at"] = at }, cancellationToken);
}
