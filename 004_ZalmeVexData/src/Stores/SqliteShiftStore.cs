/*
 * Works out a user's shift takings from closed receipts and voids in a time window, and from the
 * open bills the user still owns. It also finds where the current shift begins and saves a cash
 * count. ShiftStartAsync returns the time of the user's latest count for the business date, or
 * dayStart if there is none. That value fits the exclusive `since` bound of TakingsAsync. A shift
 * counted at 14:00 therefore starts just after 14:00, and a bill closed at exactly 14:00 stays in
 * the earlier shift. SaveCountAsync writes the row that ShiftStartAsync later reads back.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Data.Stores;

/// <summary>
/// IShiftStore cez <see cref="IDbBridge.QueryAsync"/> — тотали од документите во смената
/// и запис на пребројувањето на касата, заедно со ставка во опашката.
///
/// Сторно (d.kind = 'Void') се одзема, сменски прозорец по closed_at,
/// касовен дел по p.type='Cash'.
/// </summary>
public sealed class SqliteShiftStore : IShiftStore
{
    private readonly IDbBridge _bridge;
    private readonly CashRounding? _cash;

    public SqliteShiftStore(IDbBridge bridge, CashRounding? cash = null)
    {
        _bridge = bridge;
        _cash = cash;
    }

    public async Task<DateTime> ShiftStartAsync(long userId, DateOnly businessDate, DateTime dayStart, CancellationToken cancellationToken = default)
    {
        // MAX returns NULL when the user has no count for that date, and the ?? then falls back to
        // dayStart.
        var r = await _bridge.QueryAsync(
            "SELECT MAX(counted_at) AS last FROM shift_cash_count\n" +
            " WHERE user_id = @user AND business_date = @date;",
            new Dictionary<string, object?>
            {
                ["user"] = userId,
                ["date"] = businessDate.ToString("yyyy-MM-dd"),
            }, cancellationToken).ConfigureAwait(false);
        return r.First?.GetDateTime("last") ?? dayStart;
    }

    /// <summary>
    /// Затворените сметки на корисникот во прозорецот (since, until] по начин на плаќање,
    /// и отворените сметки што тој ги држи.
    /// </summary>
    public async Task<ShiftTakings> TakingsAsync(long userId, DateTime since, DateTime until, CancellationToken cancellationToken = default)
    {
        // Касовиот дел се заокружува според CashRounding; без него — цели денари.
        var cash = CashSql.Drawer("p.amount_minor", _cash?.WholeDenars ?? true);

        // Rows are one per payment, so COUNT(DISTINCT) counts each document once while the sums
        // add every payment. A void adds to bills but subtracts its amount. For example, a 1000
        // cash receipt and its void give bills 2 and a total and cash of 0. Payment types other
        // than Cash, Card and Invoice count toward total but go into no separate column. An inner
        // CASE without ELSE yields NULL, which SUM skips, and IFNULL turns an empty window into 0.
        var closed = await _bridge.QueryAsync(
            $"SELECT COUNT(DISTINCT d.id) AS bills,\n" +
            $"       IFNULL(SUM(CASE WHEN d.kind = 'Void' THEN -p.amount_minor ELSE p.amount_minor END), 0) AS total,\n" +
            $"       IFNULL(SUM(CASE WHEN p.type = 'Cash'\n" +
            $"                       THEN CASE WHEN d.kind = 'Void' THEN -{cash} ELSE {cash} END END), 0) AS cash,\n" +
            $"       IFNULL(SUM(CASE WHEN p.type = 'Card'\n" +
            $"                       THEN CASE WHEN d.kind = 'Void' THEN -p.amount_minor ELSE p.amount_minor END END), 0) AS card,\n" +
            $"       IFNULL(SUM(CASE WHEN p.type = 'Invoice'\n" +
            $"                       THEN CASE WHEN d.kind = 'Void' THEN -p.amount_minor ELSE p.amount_minor END END), 0) AS invoice\n" +
            $"  FROM document d\n" +
            $"  JOIN document_payment p ON p.document_id = d.id\n" +
            $" WHERE d.status = 'Closed' AND d.kind IN ('Receipt', 'Void')\n" +
            $"   AND d.closed_by_user_id = @user\n" +
            $"   AND d.closed_at > @since AND d.closed_at <= @until;",
            new Dictionary<string, object?> { ["user"] = userId, ["since"] = since, ["until"] = until }, cancellationToken).ConfigureAwait(false);

        // Open bills are matched by owner_user_id rather than closed_by_user_id and have no time
        // window. Their total is the sum of active line totals, since they have no final payments
        // yet.
        var open = await _bridge.QueryAsync(
            "SELECT COUNT(*) AS bills,\n" +
            "       IFNULL(SUM((SELECT IFNULL(SUM(l.total_minor), 0) FROM document_line l\n" +
            "                    WHERE l.document_id = d.id AND l.status = 'Active')), 0) AS total\n" +
            "  FROM document d\n" +
            " WHERE d.status IN ('Open', 'Paying') AND d.owner_user_id = @user AND d.kind = 'Receipt';",
            new Dictionary<string, object?> { ["user"] = userId }, cancellationToken).ConfigureAwait(false);

        // A missing row gives null, so every figure falls back to 0.
        var c = closed.First;
        var o = open.First;
        return new ShiftTakings(
            Since: since,
            Until: until,
            Bills: (int)(c?.GetInt64("bills") ?? 0),
            Total: new Money(c?.GetInt64("total") ?? 0),
            Cash: new Money(c?.GetInt64("cash") ?? 0),
            Card: new Money(c?.GetInt64("card") ?? 0),
            Invoice: new Money(c?.GetInt64("invoice") ?? 0),
            OpenBills: (int)(o?.GetInt64("bills") ?? 0),
            OpenTotal: new Money(o?.GetInt64("total") ?? 0));
    }

    /// <summary>
    /// Пребројувањето и ставката во опашката се запишуваат во еден batch.
    /// </summary>
    public Task SaveCountAsync(ShiftCashCount count, CancellationToken cancellationToken = default)
    {
        // A null count throws before anything is queued to the bridge.
        ArgumentNullException.ThrowIfNull(count);

        // The count row and the queue entry go in one ExecuteBatchAsync call. The entry refers
        // back to the count by its Id and carries its CountedAt.
        return _bridge.ExecuteBatchAsync(new[]
        {
            new DbCommand(
                "INSERT INTO shift_cash_count (id, user_id, business_date, since, counted_at, expected_minor, counted_minor, notes_json)\n" +
                "VALUES (@id, @user, @date, @since, @at, @expected, @counted, @notes);",
                new Dictionary<string, object?>
                {
                    ["id"] = count.Id,
                    ["user"] = count.UserId,
                    ["date"] = count.BusinessDate.ToString("yyyy-MM-dd"),
                    ["since"] = count.Since,
                    ["at"] = count.CountedAt,
                    ["expected"] = count.Expected.Minor,
                    ["counted"] = count.Counted.Minor,
                    ["notes"] = JsonSerializer.Serialize(count.Notes),
                }),
            CashCountPayload.Queue(Guid.CreateVersion7(), count.Id, count.CountedAt),
        }, cancellationToken);
    }
}
