/*
 * Reads cash counts from the database, turns them into flat dictionaries, and builds the command
 * that queues one in the outbox. BuildAsync and OfDayAsync both go through ReadAsync. ReadAsync
 * combines settlements and shift counts into one row shape, then replaces local user ids using the
 * lookup from PeopleAsync. Times are formatted with Stamp and amounts with Money.
 */
using System.Globalization;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Core.Application;

public static class CashCountPayload
{
    public const string EntityType = "CashCount";

    /// <summary>
    /// Only builds the command and does not run it. The row is stored with priority 25, status
    /// Pending and a payload of '{}'. The count's own id is kept in entity_id, so the payload must
    /// be read again later, for example through BuildAsync.
    /// </summary>
    public static DbCommand Queue(Guid outboxId, Guid countId, DateTime at)
        => new("""
               INSERT INTO outbox (id, entity_type, entity_id, priority, payload_json, status, created_at)
               VALUES (@outboxId, @type, @countId, 25, '{}', 'Pending', @at);
               """,
               new Dictionary<string, object?>
               {
                   ["outboxId"] = outboxId,
                   ["type"] = EntityType,
                   ["countId"] = countId,
                   ["at"] = at
               });

    public static async Task<Dictionary<string, object?>?> BuildAsync(
        IDbBridge bridge, string countId, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(bridge);
        // One @id parameter serves both halves of the union, so the id can match either a
        // settlement or a shift count. If nothing matches, FirstOrDefault gives null.
        return (await ReadAsync(bridge, "s.id = @id", "c.id = @id", new() { ["id"] = countId }, cancellationToken)
                    .ConfigureAwait(false)).FirstOrDefault();
    }

    public static Task<List<Dictionary<string, object?>>> OfDayAsync(IDbBridge bridge, DateOnly day,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(bridge);
        // The day is passed as invariant text, so 5 March 2025 becomes "2025-03-05".
        return ReadAsync(bridge, "s.business_date = @day", "c.business_date = @day",
                         new() { ["day"] = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
                         cancellationToken);
    }

    private static async Task<List<Dictionary<string, object?>>> ReadAsync(
        IDbBridge bridge, string settlementWhere, string shiftWhere,
        Dictionary<string, object?> parameters, CancellationToken cancellationToken)
    {
        // UNION ALL matches columns by position, so both selects must keep the same order. A
        // settlement stores no expected amount; it is worked out as counted minus difference, so
        // 10000 counted with a -500 difference gives 10500 expected. A shift count works out
        // difference the other way round. The closing ORDER BY sorts the combined rows.
        DbResult result = await bridge.QueryAsync($"""
            SELECT 'settlement' AS kind, s.id, s.business_date, s.owner_user_id AS user_id, s.created_by_user_id AS counted_by,
                   NULL AS since, s.created_at AS counted_at, s.counted_cash_minor - s.difference_minor AS expected,
                   s.counted_cash_minor AS counted, s.difference_minor AS difference,
                   s.cancelled_at, s.cancelled_by_user_id AS cancelled_by
              FROM cash_settlement s
             WHERE {settlementWhere}
            UNION ALL
            SELECT 'shift', c.id, c.business_date, c.user_id, c.user_id, c.since, c.counted_at, c.expected_minor,
                   c.counted_minor, c.counted_minor - c.expected_minor, NULL, NULL
              FROM shift_cash_count c
             WHERE {shiftWhere}
             ORDER BY counted_at;
            """, parameters, cancellationToken).ConfigureAwait(false);

        // Every user is loaded once per call and shared by all rows.
        Dictionary<long, (long RemoteId, string Name)> people = await PeopleAsync(bridge, cancellationToken)
            .ConfigureAwait(false);

        return result.Rows.Select(row =>
        {
            (long UserId, string UserName) Person(long? id) => id is long value && people.TryGetValue(value, out (long RemoteId, string Name) person)
                ? person : (0L, string.Empty);

            var user = Person(row.GetInt64("user_id"));
            var countedBy = Person(row.GetInt64("counted_by"));
            var cancelledBy = Person(row.GetInt64("cancelled_by"));
            DateTime? cancelledAt = row.GetDateTime("cancelled_at");

            // posId is always 0. For shift rows cancelled is always false, because their cancelled
            // columns are NULL.
            return new Dictionary<string, object?>
            {
                ["clientId"] = row.GetString("id") ?? string.Empty,
                ["posId"] = 0,
                ["businessDate"] = row.GetString("business_date") ?? string.Empty,
                ["kind"] = row.GetString("kind") ?? string.Empty,
                ["userId"] = user.UserId,
                ["userName"] = user.UserName,
                ["countedById"] = countedBy.UserId,
                ["countedByName"] = countedBy.UserName,
                ["since"] = Stamp(row.GetDateTime("since")),
                ["countedAt"] = Stamp(row.GetDateTime("counted_at")),
                ["expected"] = Money(row.GetInt64("expected") ?? 0),
                ["counted"] = Money(row.GetInt64("counted") ?? 0),
                ["difference"] = Money(row.GetInt64("difference") ?? 0),
                ["cancelled"] = cancelledAt.HasValue,
                ["cancelledAt"] = Stamp(cancelledAt),
                ["cancelledById"] = cancelledBy.UserId,
                ["cancelledByName"] = cancelledBy.UserName
            };
        }).ToList();
    }

    /// <summary>
    /// Keys are local ids and a null id becomes 0. ToDictionary throws if two rows give the same
    /// key.
    /// </summary>
    public static async Task<Dictionary<long, (long RemoteId, string Name)>> PeopleAsync(
        IDbBridge bridge, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(bridge);
        DbResult result = await bridge.QueryAsync(
            "SELECT id, IFNULL(remote_id, 0) AS remote_id, IFNULL(display_name, '') AS name FROM md_user;",
            cancellationToken: cancellationToken).ConfigureAwait(false);
        return result.Rows.ToDictionary(r => r.GetInt64("id") ?? 0,
                                        r => (r.GetInt64("remote_id") ?? 0, r.GetString("name") ?? string.Empty));
    }

    /// <summary>Writes a moment to the second as yyyyMMddHHmmss, or an empty string when there is none.</summary>
    public static string Stamp(DateTime? value) => value?.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) ?? string.Empty;
    /// <summary>
    /// Turns minor units into invariant text with two decimals, so -1234 becomes "-12.34". Null
    /// amounts arrive as 0 and come out as "0.00".
    /// </summary>
    private static string Money(long minor) => (minor / 100m).ToString("0.00", CultureInfo.InvariantCulture);
}
