/*
 * Reads and edits the kitchen station setup: the list of stations and the routes that pin product
 * groups or products to a station. GetAsync builds a StationSetup from both tables and turns each
 * route's object id into a local id before splitting routes into group and product maps. The
 * editor methods add, rename, delete and choose the default station, and upsert or clear routes.
 * Routes written here use the 'local-group' and 'local-product' kinds with local ids. GetAsync
 * resolves 'group' and 'product' rows through master-data remote ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Data.Stores;

/// <summary>
/// İstasyon ayarının okunuşu ve yazımı:
/// <c>zalmevex_station</c> ile <c>zalmevex_station_route</c> tablolarıyla konuşur;
/// kalemlerin istasyon dağılımı ürün grubu/ürün rotasından türetilir.
/// </summary>
public sealed class SqliteStationStore : IStationStore, IStationEditor
{
    /// <summary>
    /// This palette is cycled by the current station count when no color is given. For example,
    /// with 9 stations, 9 % 8 = 1 picks the second color.
    /// </summary>
    private static readonly string[] Colors =
        { "#E64A19", "#00838F", "#7CB342", "#8E24AA", "#F9A825", "#1565C0", "#C62828", "#5D4037" };

    private readonly IDbBridge _bridge;

    public SqliteStationStore(IDbBridge bridge)
    {
        _bridge = bridge;
    }

    public async Task<StationSetup> GetAsync(CancellationToken cancellationToken = default)
    {
        var stations = await _bridge
            .QueryAsync("SELECT id, name, color, sort_order, is_default FROM zalmevex_station ORDER BY sort_order, name;",
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        // With no stations, the routes table is never read and StationSetup.None is returned.
        if (stations.Rows.Count == 0)
        {
            return StationSetup.None;
        }

        // For 'group' and 'product' routes the CASE maps remote_object_id to a local id through
        // remote_id. Any other kind, such as the local-* ones written below, already holds a local
        // id. An unmatched lookup yields NULL.
        var routes = await _bridge
            .QueryAsync("""
                SELECT r.kind, r.station_id,
                       CASE r.kind
                           WHEN 'group' THEN (SELECT g.id FROM md_product_group g WHERE g.remote_id = r.remote_object_id)
                           WHEN 'product' THEN (SELECT p.id FROM md_product p WHERE p.remote_id = r.remote_object_id)
                           ELSE r.remote_object_id
                       END AS local_id
                  FROM zalmevex_station_route r;
                """, cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        var byGroup = new Dictionary<long, long>();
        var byProduct = new Dictionary<long, long>();
        foreach (var row in routes.Rows)
        {
            // Rows with a NULL local_id or station_id are skipped. 'product' and 'local-product'
            // go to byProduct and every other kind to byGroup. A later row for the same local id
            // overwrites an earlier one.
            if (row.GetInt64("local_id") is { } localId && row.GetInt64("station_id") is { } stationId)
            {
                (row.GetString("kind") == "product" ||
                 row.GetString("kind") == "local-product"
                    ? byProduct
                    : byGroup)[localId] = stationId;
            }
        }

        var list = new List<KitchenStation>();
        // NULL id and sort_order become 0, a NULL name becomes empty, and color stays nullable.
        list.AddRange(stations.Rows.Select(r => new KitchenStation(
            r.GetInt64("id") ?? 0,
            r.GetString("name") ?? string.Empty,
            r.GetString("color"),
            r.GetInt32("sort_order") ?? 0,
            r.GetBoolean("is_default"))));
        return new StationSetup(list, byGroup, byProduct);
    }

    public async Task<long> AddAsync(string name, string? color, CancellationToken cancellationToken = default)
    {
        // An aggregate without GROUP BY always returns exactly one row, so First is never empty
        // here. COALESCE turns an empty table into zeros.
        var head = (await _bridge
            .QueryAsync("SELECT COALESCE(MAX(id), 0) AS m, COUNT(*) AS n, COALESCE(MAX(sort_order), 0) AS s FROM zalmevex_station;",
                cancellationToken: cancellationToken)
            .ConfigureAwait(false)).First!;
        // The new id is the maximum id plus one, so ids 1, 2 and 5 give 6. sort_order is likewise
        // the maximum plus one, and only the first station (count 0) is marked default.
        var id = (head.GetInt64("m") ?? 0) + 1;
        var count = head.GetInt64("n") ?? 0;
        await _bridge.ExecuteAsync(
                "INSERT INTO zalmevex_station (id, name, color, sort_order, is_default) VALUES (@id, @name, @color, @sort, @default);",
                new Dictionary<string, object?>
                {
                    ["id"] = id,
                    ["name"] = name.Trim(),
                    ["color"] = color ?? Colors[count % Colors.Length],
                    ["sort"] = (head.GetInt64("s") ?? 0) + 1,
                    ["default"] = count == 0,
                },
                cancellationToken)
            .ConfigureAwait(false);
        return id;
    }

    /// <summary>
    /// The name is trimmed, and an unknown id updates nothing.
    /// </summary>
    public Task RenameAsync(long id, string name, CancellationToken cancellationToken = default) =>
        _bridge.ExecuteAsync("UPDATE zalmevex_station SET name = @name WHERE id = @id;",
            new Dictionary<string, object?> { ["id"] = id, ["name"] = name.Trim() }, cancellationToken);

    /// <summary>
    /// One statement sets the given station to 1 and every other station to 0. If the id does not
    /// exist, no station is left marked default.
    /// </summary>
    public Task SetDefaultAsync(long id, CancellationToken cancellationToken = default) =>
        _bridge.ExecuteAsync(
            "UPDATE zalmevex_station SET is_default = CASE WHEN id = @id THEN 1 ELSE 0 END;",
            new Dictionary<string, object?> { ["id"] = id }, cancellationToken);

    /// <remarks>
    /// Silinirken istasyonun yolları da gider; varsayılan istasyon kalmadıysa
    /// sıradaki ilk istasyon varsayılan olur.
    /// </remarks>
    public Task RemoveAsync(long id, CancellationToken cancellationToken = default) =>
        _bridge.ExecuteBatchAsync(new[]
            {
                new DbCommand("DELETE FROM zalmevex_station_route WHERE station_id = @id;",
                    new Dictionary<string, object?> { ["id"] = id }),
                new DbCommand("DELETE FROM zalmevex_station WHERE id = @id;",
                    new Dictionary<string, object?> { ["id"] = id }),
                new DbCommand("""
                    UPDATE zalmevex_station SET is_default = 1
                     WHERE id = (SELECT id FROM zalmevex_station ORDER BY sort_order, id LIMIT 1)
                       AND NOT EXISTS (SELECT 1 FROM zalmevex_station WHERE is_default = 1);
                    """),
            },
            cancellationToken);

    /// <summary>
    /// Group and product routes both go through RouteAsync. Their local ids are stored in the
    /// remote_object_id column under the local-* kinds.
    /// </summary>
    public Task RouteGroupAsync(long groupId, long? stationId, CancellationToken cancellationToken = default) =>
        RouteAsync("local-group", groupId, stationId, cancellationToken);

    public Task RouteProductAsync(long productId, long? stationId, CancellationToken cancellationToken = default) =>
        RouteAsync("local-product", productId, stationId, cancellationToken);

    /// <remarks>İstasyonsuz çağrı kaydı siler (varsayılan istasyona düşer);
    /// dolusu "bu ürün hep şurada" demektir.</remarks>
    private Task RouteAsync(string kind, long objectId, long? stationId, CancellationToken cancellationToken)
    {
        if (stationId is not { } station)
        {
            return _bridge.ExecuteAsync("DELETE FROM zalmevex_station_route WHERE kind = @kind AND remote_object_id = @object;",
                new Dictionary<string, object?> { ["kind"] = kind, ["object"] = objectId }, cancellationToken);
        }
        // ON CONFLICT on (kind, remote_object_id) keeps one route per object and kind, and
        // re-routing only replaces station_id. Deleting a route that does not exist has no effect.
        return _bridge.ExecuteAsync(
            """
            INSERT INTO zalmevex_station_route (kind, remote_object_id, station_id) VALUES (@kind, @object, @station)
            ON CONFLICT (kind, remote_object_id) DO UPDATE SET station_id = excluded.station_id;
            """,
            new Dictionary<string, object?> { ["kind"] = kind, ["object"] = objectId, ["station"] = station },
            cancellationToken);
    }
}
