using System.Text.Json;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Data.Reports;

/// <summary>
/// Started and closed by a cashier: a waiter counts what is in the drawer
/// against what the system says he should be holding. The expectation stays on the
/// row, so the report reads intact after the money does not.
/// </summary>
public sealed class CashSettlementService
{
    private readonly IDbBridge _bridge;
    private readonly IIdGenerator _ids;
    private readonly IClock _clock;
    private readonly DayReportService _reports;
    private readonly CashRounding? _cash;

    public CashSettlementService(IDbBridge bridge, IIdGenerator ids, IClock clock,
        DayReportService reports, CashRounding? cash = null)
    {
        _bridge = bridge;
        _ids = ids;
        _clock = clock;
        _reports = reports;
        _cash = cash;
    }

    /// <summary>
    /// What the system says this waiter should be holding right now: the Cash that
    /// was rung up today, plus whatever has been put into or taken out of his
    /// drawer.
    /// </summary>
    public async Task<CashExpectation> ExpectedAsync(long userId, DateOnly businessDate,
        CancellationToken cancellationToken = default)
    {
        var waiters = await WaitersAsync(businessDate, cancellationToken).ConfigureAwait(false);
        // FirstOrDefault on a record list yields default when the waiter took no bill today, so
        // the expectation then has zero bills and cash and falls back to the generated name.
        var user = waiters.FirstOrDefault(u => u.UserId == userId);

        // The userId parameter is always bound to a value here, so the IS NULL branch never
        // matches and only this waiter's movements are summed. With no movements the sum is 0.
        var movements = await _bridge.QueryAsync(
            """
            SELECT COALESCE(SUM(amount_minor), 0) AS total
              FROM fiscal_cash_movement
             WHERE business_date = @day AND (user_id = @userId OR @userId IS NULL);
            """,
            new Dictionary<string, object?> { ["day"] = businessDate, ["userId"] = userId },
            cancellationToken).ConfigureAwait(false);

        return new CashExpectation(
            userId,
            string.IsNullOrEmpty(user.Name) ? $"Корисник {userId}" : user.Name,
            businessDate,
            user.Bills,
            user.Voids,
            user.Total,
            user.Cash,
            new Money(movements.First?.GetInt64("total") ?? 0));
    }

    /// <summary>Every waiter who took a bill today, in report order.</summary>
    public async Task<IReadOnlyList<UserTotal>> WaitersAsync(DateOnly businessDate,
        CancellationToken cancellationToken = default)
    {
        var users = await _reports.ByUserAsync(businessDate, businessDate, cancellationToken)
            .ConfigureAwait(false);

        // Ф100886 is whole денари, so the change it hands back to a waiter is
        // whole денари of cash: the drawer balanced to the denar and SHORT on
        // the paper. The amounts on the receipt are still cent-exact and the
        // sub-денар remainder goes to the treasury (CashRounding); only the
        // denar count the waiter turns in is read from the rounded balance.
        var drawer = CashSql.Drawer("p.amount_minor", _cash?.WholeDenars ?? true);
        var cash = await _bridge.QueryAsync(
            $"""
            SELECT d.owner_user_id AS user_id,
                   SUM(CASE WHEN d.kind = 'Void' THEN -{drawer} ELSE {drawer} END) AS cash
              FROM document_payment p
              JOIN document d ON d.id = p.document_id
             WHERE d.status = 'Closed' AND d.business_date = @day AND p.type = 'Cash'
             GROUP BY d.owner_user_id;
            """,
            new Dictionary<string, object?> { ["day"] = businessDate },
            cancellationToken).ConfigureAwait(false);

        // Rows with a null user_id are keyed as user 0, so their cash is never matched to a real
        // waiter.
        var byUser = cash.Rows.ToDictionary(r => r.GetInt64("user_id") ?? 0,
            r => new Money(r.GetInt64("cash") ?? 0));

        var result = new List<UserTotal>();
        // Waiters come from the day report in its order; a waiter with no closed cash payments
        // gets zero cash instead of being left out.
        result.AddRange(users.Select(u => u with
        {
            Cash = byUser.GetValueOrDefault(u.UserId, Money.Zero),
        }));
        return result.AsReadOnly();
    }

    /// <summary>The settlement already taken for this waiter and day, if any.</summary>
    public async Task<CashSettlement?> GetAsync(long userId, DateOnly businessDate,
        CancellationToken cancellationToken = default)
    {
        var rows = await _bridge.QueryAsync(
            """
            SELECT * FROM cash_settlement
             WHERE owner_user_id = @userId AND business_date = @day AND cancelled_at IS NULL;
            """,
            new Dictionary<string, object?> { ["userId"] = userId, ["day"] = businessDate },
            cancellationToken).ConfigureAwait(false);
        var row = rows.First;
        return row is null ? null : Read(row);
    }

    /// <summary>
    /// Records what the waiter counted against what the system expected, and queues the
    /// cash count. One waiter, one day, one settlement: correcting it is done by
    /// cancelling, which queues the count again.
    /// </summary>
    public async Task<CashSettlement> SettleAsync(CashExpectation expected, Money counted,
        long supervisorUserId, CancellationToken cancellationToken = default)
    {
        // This check and the insert below are separate steps, so two settlements started at the
        // same time can both get past it. Only uncancelled rows count, so a waiter can be settled
        // again after a cancellation.
        if (await GetAsync(expected.UserId, expected.BusinessDate, cancellationToken).ConfigureAwait(false) is not null)
        {
            throw new InvalidOperationException(
                $"{expected.Name} е веќе раздолжен за {expected.BusinessDate:dd.MM.yyyy}.");
        }

        // Difference is counted minus expected, so a negative value means the envelope came up
        // short.
        var settlement = new CashSettlement(
            _ids.NewId(), expected.UserId, expected.Name, expected.BusinessDate,
            expected.ExpectedCash, counted, counted - expected.ExpectedCash,
            _clock.Now, supervisorUserId, IsCancelled: false);

        // The settlement row and the queued cash count go in one batch, so one is never written
        // without the other.
        await _bridge.ExecuteBatchAsync(new[]
        {
            new DbCommand(
                """
                INSERT INTO cash_settlement (id, owner_user_id, business_date, expected_json,
                                             counted_cash_minor, difference_minor, created_by_user_id, created_at)
                VALUES (@id, @userId, @day, @expected, @counted, @difference, @supervisor, @at);
                """,
                new Dictionary<string, object?>
                {
                    ["id"] = settlement.Id,
                    ["userId"] = expected.UserId,
                    ["day"] = expected.BusinessDate,
                    ["expected"] = JsonSerializer.Serialize(expected),
                    ["counted"] = counted.Minor,
                    ["difference"] = settlement.Difference.Minor,
                    ["supervisor"] = supervisorUserId,
                    ["at"] = settlement.CreatedAt,
                }),
            CashCountPayload.Queue(_ids.NewId(), settlement.Id, settlement.CreatedAt),
        }, cancellationToken).ConfigureAwait(false);
        return settlement;
    }

    /// <summary>
    /// Cancels a settlement and queues the count again. Only an uncancelled row is changed, so
    /// cancelling twice changes nothing further, though a count is still queued each time.
    /// </summary>
    public Task CancelAsync(Guid id, long supervisorUserId, CancellationToken cancellationToken = default)
    {
        var now = _clock.Now;
        return _bridge.ExecuteBatchAsync(new[]
        {
            new DbCommand(
                """
                UPDATE cash_settlement
                   SET cancelled_at = @at, cancelled_by_user_id = @supervisor, version = version + 1
                 WHERE id = @id AND cancelled_at IS NULL;
                """,
                new Dictionary<string, object?> { ["id"] = id, ["at"] = now, ["supervisor"] = supervisorUserId }),
            CashCountPayload.Queue(_ids.NewId(), id, now),
        }, cancellationToken);
    }

    /// <summary>
    /// Lists every settlement taken on the day, cancelled ones included, oldest first. A waiter
    /// with no user record is shown under a generated name.
    /// </summary>
    public async Task<IReadOnlyList<CashSettlement>> OfDayAsync(DateOnly businessDate,
        CancellationToken cancellationToken = default)
    {
        var rows = await _bridge.QueryAsync(
            """
            SELECT s.*, COALESCE(u.display_name, 'Корисник ' || s.owner_user_id) AS name
              FROM cash_settlement s
              LEFT JOIN md_user u ON u.id = s.owner_user_id
             WHERE s.business_date = @day
             ORDER BY s.created_at;
            """,
            new Dictionary<string, object?> { ["day"] = businessDate },
            cancellationToken).ConfigureAwait(false);
        return rows.Rows.Select(Read).ToList();
    }

    private static CashSettlement Read(DbRow row)
    {
        var expectedJson = row.GetString("expected_json");
        var expectedCash = Money.Zero;
        if (!string.IsNullOrEmpty(expectedJson))
        {
            try
            {
                // Deserialize on a record struct returns a value, never null, so e can be read
                // directly.
                var e = JsonSerializer.Deserialize<CashExpectation>(expectedJson);
                expectedCash = e.ExpectedCash;
            }
            catch (JsonException)
            {
                // An unreadable expectation leaves the two persisted columns to speak for themselves.
            }
        }

        var counted = new Money(row.GetInt64("counted_cash_minor") ?? 0);
        var difference = new Money(row.GetInt64("difference_minor") ?? 0);
        return new CashSettlement(
            row.GetGuid("id") ?? Guid.Empty,
            row.GetInt64("owner_user_id") ?? 0,
            row.GetString("name") ?? string.Empty,
            DateOnly.TryParse(row.GetString("business_date"), out var d) ? d : default,
            Expected: expectedCash.IsZero ? counted - difference : expectedCash,
            Counted: counted,
            Difference: difference,
            CreatedAt: row.GetDateTime("created_at") ?? default,
            CreatedByUserId: row.GetInt64("created_by_user_id") ?? 0,
            IsCancelled: !string.IsNullOrEmpty(row.GetString("cancelled_at")));
    }
}

/// <summary>What the system says a waiter should be holding.</summary>
public readonly record struct CashExpectation(
    long UserId,
    string Name,
    DateOnly BusinessDate,
    int Bills,
    int Voids,
    Money Sold,
    Money Cash,
    Money DrawerMovements)
{
    /// <summary>Cash taken today, plus money put into or taken out of the drawer: what the envelope holds.</summary>
    public Money ExpectedCash => Cash + DrawerMovements;
}

/// <summary>A waiter's end-of-day count against what the system expected.</summary>
public readonly record struct CashSettlement(
    Guid Id,
    long UserId,
    string Name,
    DateOnly BusinessDate,
    Money Expected,
    Money Counted,
    Money Difference,
    DateTime CreatedAt,
    long CreatedByUserId,
    bool IsCancelled)
{
    public bool IsShort => Difference.IsNegative;
    public bool Balances => Difference.IsZero;
}
