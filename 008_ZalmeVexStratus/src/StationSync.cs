/*
 * Fetches the station list through the Stratus client and rebuilds the local station and
 * station-route tables from it in one batch of commands. Existing rows are deleted, every returned
 * station is inserted, and then the routes that pass filtering and de-duplication are inserted.
 * Nothing is written when the fetch returns no answer or an unsuccessful one.
 */
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Stratus;

/// <summary>
/// Bahnhofs-Stammdaten als reiner Nachtrag: Stammdaten neu holen, die zugehörigen Sortimente
/// (station_routes) ersetzen.
/// </summary>
public sealed class StationSync
{
    public const string Entity = "stations";

    private readonly StratusClient _client;
    private readonly IDbBridge _bridge;

    public StationSync(StratusClient client, IDbBridge bridge)
    {
        _client = client;
        _bridge = bridge;
    }

    /// <summary>
    /// Returns the number of stations received, or -1 when nothing was written. Route rows are not
    /// counted.
    /// </summary>
    public async Task<int> RunAsync(CancellationToken cancellationToken = default)
    {
        var answer = await _client.GetStationsAsync(cancellationToken).ConfigureAwait(false);
        if (answer == null || !answer.Success) { return -1; }

        // Route rows are deleted before station rows because routes refer to station ids.
        var commands = new List<DbCommand>
        {
            new("DELETE FROM zalmevex_station_route;"),
            new("DELETE FROM zalmevex_station;"),
        };
        // A blank or whitespace-only color is stored as NULL rather than as text.
        commands.AddRange(answer.Stations.Select(s => new DbCommand(
            "INSERT INTO zalmevex_station (id, name, color, sort_order, is_default) " +
            "VALUES (@id, @name, @color, @sort, @default);",
            new Dictionary<string, object?>
            {
                ["id"] = s.Id,
                ["name"] = s.Name,
                ["color"] = string.IsNullOrWhiteSpace(s.Color) ? null : s.Color,
                ["sort"] = s.SortOrder,
                ["default"] = s.IsDefault,
            })));

        // Sortiment nur zu Bahnhöfen, die es auch gibt; unbekannte Arten ignorieren —
        // und doppelte (Art, Objekt) auf EINE Zeile zusammenfassen (die letzte gewinnt).
        var stationIds = answer.Stations.Select(s => s.Id).ToHashSet();
        // For example, the routes (group, 7, station A) and (group, 7, station B) become one row
        // for station B. The route (product, 7, station A) stays separate because its kind
        // differs.
        commands.AddRange(answer.Routes
            .Where(r => stationIds.Contains(r.StationId) && r.Kind is "group" or "product")
            .GroupBy(r => (r.Kind, r.ObjectId))
            .Select(g => g.Last())
            .Select(r => new DbCommand(
                "INSERT INTO zalmevex_station_route (kind, remote_object_id, station_id) " +
                "VALUES (@kind, @object, @station);",
                new Dictionary<string, object?>
                {
                    ["kind"] = r.Kind,
                    ["object"] = r.ObjectId,
                    ["station"] = r.StationId,
                })));

        // The deletes and inserts go to the bridge as one list, in the order built above.
        await _bridge.ExecuteBatchAsync(commands, cancellationToken).ConfigureAwait(false);
        return answer.Stations.Count;
    }
}
