/*
 * Keeps paired devices in the zalmevex_phone table. AddAsync stores a device with its token hash,
 * and FindActiveAsync looks a device up by that hash while it is not revoked. The remaining
 * methods update last-seen time, revocation, mode or stations by device id. Kind and mode are
 * stored as lowercase text and stations as a comma-joined string of ids. Map rebuilds a
 * PhoneDevice from a row, turning unknown kind text into Phone and unknown mode text into Own.
 */
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Data.Stores;

/// <summary>طبقة تخزين الجوّالات المقترنة (جدول ‎zalmevex_phone‎)</summary>
public sealed class SqlitePhoneStore : IPhoneStore
{
    /// <summary>
    /// Both selects use this list so Map always gets the same columns; token_hash is not among
    /// them.
    /// </summary>
    private const string Columns =
        "id, name, paired_by_user_id, paired_at, last_seen_at, revoked_at, mode, kind, stations";

    private readonly IDbBridge _bridge;

    public SqlitePhoneStore(IDbBridge bridge)
    {
        _bridge = bridge;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<PhoneDevice>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        // False sorts before true, so devices with no revoked_at come first, each part ordered by
        // newest pairing.
        const string sql = "SELECT " + Columns + " FROM zalmevex_phone ORDER BY revoked_at IS NOT NULL, paired_at DESC;";
        var result = await _bridge.QueryAsync(sql, cancellationToken: cancellationToken).ConfigureAwait(false);
        return result.Rows.Select(Map).ToList();
    }

    /// <inheritdoc />
    public Task AddAsync(PhoneDevice phone, string tokenHash, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(phone);
        // last_seen_at starts equal to paired_at. mode and the revocation columns are not listed,
        // so they take whatever the table gives omitted columns.
        const string sql = @"INSERT INTO zalmevex_phone (id, name, token_hash, paired_by_user_id, paired_at, last_seen_at, kind, stations)
VALUES (@id, @name, @hash, @user, @at, @at, @kind, @stations);";
        return _bridge.ExecuteAsync(sql, new Dictionary<string, object?>
        {
            ["id"] = phone.Id,
            ["name"] = phone.Name,
            ["hash"] = tokenHash,
            ["user"] = phone.PairedByUserId,
            ["at"] = phone.PairedAt,
            ["kind"] = phone.Kind switch
            {
                DeviceKind.Screen => "screen",
                DeviceKind.Till => "till",
                DeviceKind.Scanner => "scanner",
                _ => "phone",
            },
            ["stations"] = StationsText(phone.Stations),
        }, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<PhoneDevice?> FindActiveAsync(string tokenHash, CancellationToken cancellationToken = default)
    {
        // Revoked rows are excluded, so a revoked device's token no longer resolves; with no
        // matching row, First is null and null is returned.
        const string sql = "SELECT " + Columns + " FROM zalmevex_phone WHERE token_hash = @hash AND revoked_at IS NULL;";
        var result = await _bridge.QueryAsync(
            sql,
            new Dictionary<string, object?> { ["hash"] = tokenHash },
            cancellationToken).ConfigureAwait(false);
        var row = result.First;
        return row == null ? null : Map(row);
    }

    /// <inheritdoc />
    public Task TouchAsync(Guid id, DateTime at, CancellationToken cancellationToken = default)
    {
        // Only last_seen_at changes; revoked devices are updated too.
        const string sql = "UPDATE zalmevex_phone SET last_seen_at = @at WHERE id = @id;";
        return _bridge.ExecuteAsync(sql, new Dictionary<string, object?> { ["id"] = id, ["at"] = at }, cancellationToken);
    }

    /// <inheritdoc />
    public Task RevokeAsync(Guid id, long userId, DateTime at, CancellationToken cancellationToken = default)
    {
        // The revoked_at IS NULL guard keeps the first revocation time and user; a later call
        // matches no row.
        const string sql = "UPDATE zalmevex_phone SET revoked_at = @at, revoked_by_user_id = @user WHERE id = @id AND revoked_at IS NULL;";
        return _bridge.ExecuteAsync(sql, new Dictionary<string, object?> { ["id"] = id, ["user"] = userId, ["at"] = at }, cancellationToken);
    }

    /// <inheritdoc />
    public Task SetModeAsync(Guid id, PhoneMode mode, CancellationToken cancellationToken = default)
    {
        // Every mode other than Shared is stored as "own".
        const string sql = "UPDATE zalmevex_phone SET mode = @mode WHERE id = @id;";
        return _bridge.ExecuteAsync(
            sql,
            new Dictionary<string, object?> { ["id"] = id, ["mode"] = mode == PhoneMode.Shared ? "shared" : "own" },
            cancellationToken);
    }

    /// <inheritdoc />
    public Task SetStationsAsync(Guid id, IReadOnlyList<long> stations, CancellationToken cancellationToken = default)
    {
        const string sql = "UPDATE zalmevex_phone SET stations = @stations WHERE id = @id;";
        return _bridge.ExecuteAsync(
            sql,
            new Dictionary<string, object?> { ["id"] = id, ["stations"] = StationsText(stations) },
            cancellationToken);
    }

    /// <summary>
    /// A null or empty list is stored as NULL; duplicates are dropped keeping first appearance, so
    /// [3, 1, 3] becomes "3,1".
    /// </summary>
    private static string? StationsText(IReadOnlyList<long>? stations) =>
        stations is { Count: > 0 } ? string.Join(',', stations.Distinct()) : null;

    private static PhoneDevice Map(DbRow row)
    {
        // Null ids, names and paired times fall back to Guid.Empty, an empty string and default.
        // Stations text such as "3,,x,-2,5" gives [3, 5]: empty pieces are dropped, text that does
        // not parse becomes 0, and ids of 0 or below are filtered out.
        return new PhoneDevice(
            Id: row.GetGuid("id") ?? Guid.Empty,
            Name: row.GetString("name") ?? string.Empty,
            PairedByUserId: row.GetInt64("paired_by_user_id") ?? 0,
            PairedAt: row.GetDateTime("paired_at") ?? default,
            LastSeenAt: row.GetDateTime("last_seen_at"),
            RevokedAt: row.GetDateTime("revoked_at"),
            Mode: string.Equals(row.GetString("mode"), "shared", StringComparison.OrdinalIgnoreCase)
                ? PhoneMode.Shared : PhoneMode.Own,
            Kind: row.GetString("kind")?.ToLowerInvariant() switch
            {
                "screen" => DeviceKind.Screen,
                "till" => DeviceKind.Till,
                "scanner" => DeviceKind.Scanner,
                _ => DeviceKind.Phone,
            },
            Stations: Array.AsReadOnly(
                (row.GetString("stations") ?? string.Empty)
                    .Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => long.TryParse(s, out var id) ? id : 0L)
                    .Where(id => id > 0)
                    .ToArray()));
    }
}
