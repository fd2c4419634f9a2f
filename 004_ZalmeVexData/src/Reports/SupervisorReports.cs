using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Data.Reports;

/// <summary>
/// Извештаи за надзор: Контрола (сите интервенции), Попусти по конобар,
/// Откажани ставки, продажба по час, промет по маса, отворени сметки
/// и времетраење на маса. Извори: audit_log,
/// ставките на сметките и самите сметки. Само читање.
/// </summary>
public sealed class SupervisorReports
{
    private readonly IDbBridge _bridge;
    public SupervisorReports(IDbBridge bridge) => _bridge = bridge;

    /// <summary>
    /// The audit actions shown in the control log, with their labels.
    /// Used as the default filter when no actions are requested.
    /// </summary>
    public static IReadOnlyList<(string Code, string Label)> Kinds { get; } =
    [
        ("Discount", "Попусти"),
        ("LineCancelled", "Откажани ставки"),
        ("LineReduced", "Намалени количини"),
        ("LineCancelledAfterPreBill", "Откажани по сметка за маса"),
        ("LineReducedAfterPreBill", "Намалени по сметка за маса"),
        ("BillVoided", "Сторно сметки"),
        ("BillKindChanged", "Внесени сторна"),
        ("NonFiscalApproved", "Нефискални сметки"),
        ("PartReceiptClosed", "Делумни фискални сметки"),
        ("BillCancelled", "Поништени сметки"),
        ("BillTransferred", "Преноси на маси"),
        ("BillsMerged", "Споени сметки"),
        ("BillReopened", "Повторно отворени"),
        ("BillSplit", "Разделени сметки"),
        ("BillMovedToTable", "Преместени маси"),
        ("BillsUnmerged", "Раздвоени маси"),
        ("PreBillPrinted", "Сметки за маса"),
        ("ShiftCashCounted", "Пари на крај на смена"),
    ];

    /// <summary>
    /// Loads the control log for the requested period, newest first,
    /// at most 2000 entries.
    /// </summary>
    public async Task<IReadOnlyList<AuditRow>> ControlLogAsync(
        DateOnly from, DateOnly to,
        IReadOnlyList<string>? actions = null,
        CancellationToken cancellationToken = default)
    {
        // A null or empty list falls back to every code in Kinds. Otherwise the IN list below
        // would be empty, which is invalid SQL.
        var codes = actions is { Count: > 0 } ? actions : Kinds.Select(k => k.Code).ToList();
        // One placeholder per code (@a0, @a1, …), so action codes are bound as parameters rather
        // than spliced into the SQL text.
        var inList = string.Join(", ", codes.Select((_, i) => "@a" + i));
        var p = new Dictionary<string, object?>
        {
            ["from"] = from,
            ["to"] = to,
        };
        // Keys a0, a1, … must stay in step with the placeholders built above.
        for (var i = 0; i < codes.Count; i++) p["a" + i] = codes[i];

        // The period filter compares the first 10 characters of at, the date part, against the
        // bound dates. This only works while at is stored as text starting with yyyy-MM-dd. The
        // table name comes from the bill itself for document entries, or from the line's bill for
        // document_line entries. Any other entity gets an empty name. Results beyond 2000 are cut
        // off, dropping the oldest in the period.
        var rows = await _bridge.QueryAsync(
            "SELECT a.at, a.action, a.entity, a.entity_id, a.data_json,\r\n" +
            "       a.user_id,\r\n" +
            "       COALESCE(u.display_name, '') AS user_name,\r\n" +
            "       a.approver_user_id,\r\n" +
            "       COALESCE(s.display_name, '') AS approver_name,\r\n" +
            "       COALESCE(dl.table_name, dd.table_name, '') AS table_name\r\n" +
            "  FROM audit_log a\r\n" +
            "  LEFT JOIN md_user u ON u.id = a.user_id\r\n" +
            "  LEFT JOIN md_user s ON s.id = a.approver_user_id\r\n" +
            "  LEFT JOIN document dd ON a.entity = 'document' AND dd.id = a.entity_id\r\n" +
            "  LEFT JOIN document dl ON a.entity = 'document_line'\r\n" +
            "                       AND dl.id = (SELECT l.document_id FROM document_line l WHERE l.id = a.entity_id)\r\n" +
            " WHERE a.action IN (" + inList + ")\r\n" +
            "   AND substr(a.at, 1, 10) BETWEEN @from AND @to\r\n" +
            " ORDER BY a.at DESC\r\n" +
            " LIMIT 2000;",
            p, cancellationToken).ConfigureAwait(false);

        // A row with no readable time sorts as DateTime.MinValue instead of failing.
        return rows.Rows.Select(r => new AuditRow(
            r.GetDateTime("at") ?? DateTime.MinValue,
            r.GetString("action") ?? string.Empty,
            r.GetString("user_name") ?? string.Empty,
            r.GetString("approver_name") ?? string.Empty,
            r.GetString("table_name") ?? string.Empty,
            r.GetString("data_json") ?? string.Empty)).ToList();
    }

    /// <summary>
    /// Aggregates discounts per bill owner in the period, over active lines
    /// of closed receipts. The given value is the list price minus the
    /// charged total of discounted lines; only employees who gave
    /// a discount are listed, largest first.
    /// </summary>
    public async Task<IReadOnlyList<DiscountTotal>> DiscountsByUserAsync(
        DateOnly from, DateOnly to,
        CancellationToken cancellationToken = default)
    {
        // Quantity is divided by 1000, so it is held in thousandths. The given value is list price
        // minus charged total on discounted lines only. For example, unit price 250 at quantity
        // 1500 lists at 375; charged 300 gives 75. COUNT DISTINCT over the CASE counts only bills
        // with at least one discounted line, because undiscounted lines yield NULL. Turnover still
        // sums every active line, discounted or not. HAVING drops employees whose net given value
        // is not positive.
        var rows = await _bridge.QueryAsync(
            "SELECT d.owner_user_id AS user_id,\r\n" +
            "       COALESCE(u.display_name, 'Корисник ' || d.owner_user_id) AS name,\r\n" +
            "       COUNT(DISTINCT CASE WHEN l.discount_kind <> 'None' THEN d.id END) AS bills,\r\n" +
            "       COALESCE(SUM(CASE WHEN l.discount_kind <> 'None'\r\n" +
            "                         THEN ROUND(l.unit_price_minor * l.quantity / 1000.0) - l.total_minor\r\n" +
            "                         ELSE 0 END), 0) AS given,\r\n" +
            "       COALESCE(SUM(l.total_minor), 0) AS turnover\r\n" +
            "  FROM document d\r\n" +
            "  JOIN document_line l ON l.document_id = d.id AND l.status = 'Active'\r\n" +
            "  LEFT JOIN md_user u ON u.id = d.owner_user_id\r\n" +
            " WHERE d.status = 'Closed' AND d.kind = 'Receipt'\r\n" +
            "   AND d.business_date BETWEEN @from AND @to\r\n" +
            " GROUP BY d.owner_user_id, u.display_name\r\n" +
            "HAVING given > 0\r\n" +
            " ORDER BY given DESC;",
            new Dictionary<string, object?> { ["from"] = from, ["to"] = to },
            cancellationToken).ConfigureAwait(false);
        return rows.Rows.Select(r => new DiscountTotal(
            r.GetInt64("user_id") ?? 0, r.GetString("name") ?? string.Empty,
            (int)(r.GetInt64("bills") ?? 0), new Money(r.GetInt64("given") ?? 0),
            new Money(r.GetInt64("turnover") ?? 0))).ToList();
    }

    /// <summary>
    /// Cancelled lines per employee who added them: how many and their value.
    /// Only lines already sent in a round count; the value uses the
    /// cancelled quantity when one is recorded, otherwise the whole quantity.
    /// </summary>
    public async Task<IReadOnlyList<CancelTotal>> CancelledLinesByUserAsync(
        DateOnly from, DateOnly to,
        CancellationToken cancellationToken = default)
    {
        // Only lines with round_no above 0 count, so lines removed before being sent are excluded.
        // Value is at list price, not the charged total. The cancelled quantity is used when
        // positive, else the full quantity, both in thousandths. For example, price 400 with
        // cancelled_qty 500 gives 200.
        var rows = await _bridge.QueryAsync(
            "SELECT l.added_by_user_id AS user_id,\r\n" +
            "       COALESCE(u.display_name, 'Корисник ' || l.added_by_user_id) AS name,\r\n" +
            "       COUNT(*) AS lines_off,\r\n" +
            "       COALESCE(SUM(ROUND(l.unit_price_minor *\r\n" +
            "                          (CASE WHEN l.cancelled_qty > 0 THEN l.cancelled_qty ELSE l.quantity END)\r\n" +
            "                          / 1000.0)), 0) AS value\r\n" +
            "  FROM document_line l\r\n" +
            "  JOIN document d ON d.id = l.document_id\r\n" +
            "  LEFT JOIN md_user u ON u.id = l.added_by_user_id\r\n" +
            " WHERE l.status = 'Cancelled' AND l.round_no > 0\r\n" +
            "   AND d.business_date BETWEEN @from AND @to\r\n" +
            " GROUP BY l.added_by_user_id, u.display_name\r\n" +
            " ORDER BY value DESC;",
            new Dictionary<string, object?> { ["from"] = from, ["to"] = to },
            cancellationToken).ConfigureAwait(false);
        return rows.Rows.Select(r => new CancelTotal(
            r.GetInt64("user_id") ?? 0, r.GetString("name") ?? string.Empty,
            (int)(r.GetInt64("lines_off") ?? 0),
            new Money(r.GetInt64("value") ?? 0))).ToList();
    }

    /// <summary>
    /// Sales by hour of the day — how many active lines of closed receipts
    /// and how much revenue in each hour, over all days in the interval.
    /// The hour is taken from added_at as stored.
    /// </summary>
    public async Task<IReadOnlyList<HourTotal>> ByHourAsync(
        DateOnly from, DateOnly to,
        CancellationToken cancellationToken = default)
    {
        // The hour is read from characters 12–13 of added_at, which assumes a yyyy-MM-ddTHH…
        // layout. It is the hour the line was added, not when the bill closed. Hours with no sales
        // produce no row, so callers must not expect 24 entries.
        var rows = await _bridge.QueryAsync(
            "SELECT CAST(substr(l.added_at, 12, 2) AS INTEGER) AS hour,\r\n" +
            "       COUNT(*) AS lines_in,\r\n" +
            "       COALESCE(SUM(l.total_minor), 0) AS total\r\n" +
            "  FROM document_line l\r\n" +
            "  JOIN document d ON d.id = l.document_id\r\n" +
            " WHERE l.status = 'Active' AND d.status = 'Closed' AND d.kind = 'Receipt'\r\n" +
            "   AND d.business_date BETWEEN @from AND @to\r\n" +
            " GROUP BY hour\r\n" +
            " ORDER BY hour;",
            new Dictionary<string, object?> { ["from"] = from, ["to"] = to },
            cancellationToken).ConfigureAwait(false);
        return rows.Rows.Select(r => new HourTotal(
            (int)(r.GetInt64("hour") ?? 0), (int)(r.GetInt64("lines_in") ?? 0),
            new Money(r.GetInt64("total") ?? 0))).ToList();
    }

    /// <summary>
    /// Takings per table for the table plan: how many bills and what
    /// turnover each table gave — voids count negatively.
    /// Only closed documents with a table are included.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, TableTakings>> TakingsByTableAsync(
        DateOnly from, DateOnly to, CancellationToken cancellationToken = default)
    {
        // Voids are subtracted from the same table's turnover, while bills counts only receipts.
        // For example, a receipt of 1000 and a void of 400 on one table give bills 1 and total
        // 600. A table that only has voids shows 0 bills and a negative total.
        var rows = await _bridge.QueryAsync(
            "SELECT table_id,\r\n" +
            "       SUM(CASE WHEN kind = 'Receipt' THEN 1 ELSE 0 END) AS bills,\r\n" +
            "       SUM(CASE WHEN kind = 'Void' THEN -total_minor ELSE total_minor END) AS total\r\n" +
            "  FROM document\r\n" +
            " WHERE status = 'Closed' AND kind IN ('Receipt', 'Void') AND table_id IS NOT NULL\r\n" +
            "   AND business_date BETWEEN @from AND @to\r\n" +
            " GROUP BY table_id;",
            new Dictionary<string, object?> { ["from"] = from, ["to"] = to },
            cancellationToken).ConfigureAwait(false);
        // The SQL already excludes NULL table_id. This filter also drops any value that does not
        // read as a Guid, so the dictionary key is never empty.
        return rows.Rows.Where(r => r.GetGuid("table_id").HasValue).ToDictionary(
            r => r.GetGuid("table_id")!.Value,
            r => new TableTakings((int)(r.GetInt64("bills") ?? 0),
                new Money(r.GetInt64("total") ?? 0)));
    }

    /// <summary>
    /// Bills open right now (open or being paid), oldest first, with their
    /// active total, number of rounds and age measured from the opening
    /// time to the given moment.
    /// </summary>
    public async Task<IReadOnlyList<OpenBillAge>> OpenBillsNowAsync(
        DateTime now, CancellationToken cancellationToken = default)
    {
        // The total sums only active lines, but rounds takes the highest round_no over all lines,
        // cancelled ones included. A bill with no lines gets total 0 and rounds 0.
        var rows = await _bridge.QueryAsync(
            "SELECT d.id, d.table_name, d.opened_at, d.status,\r\n" +
            "       COALESCE(u.display_name, 'Корисник ' || d.owner_user_id) AS name,\r\n" +
            "       COALESCE((SELECT SUM(total_minor) FROM document_line l\r\n" +
            "                  WHERE l.document_id = d.id AND l.status = 'Active'), 0) AS total,\r\n" +
            "       COALESCE((SELECT MAX(round_no) FROM document_line l WHERE l.document_id = d.id), 0) AS rounds\r\n" +
            "  FROM document d\r\n" +
            "  LEFT JOIN md_user u ON u.id = d.owner_user_id\r\n" +
            " WHERE d.status IN ('Open', 'Paying')\r\n" +
            " ORDER BY d.opened_at;",
            null, cancellationToken).ConfigureAwait(false);
        return rows.Rows.Select(r =>
        {
            // A missing opening time falls back to now, so such a bill shows an age of zero
            // instead of failing.
            var opened = r.GetDateTime("opened_at") ?? now;
            return new OpenBillAge(
                r.GetGuid("id") ?? Guid.Empty,
                r.GetString("table_name") ?? string.Empty,
                r.GetString("name") ?? string.Empty,
                opened, now - opened,
                new Money(r.GetInt64("total") ?? 0),
                (int)(r.GetInt64("rounds") ?? 0),
                (r.GetString("status") ?? string.Empty) == "Paying");
        }).ToList();
    }

    /// <summary>
    /// Occupancy time per table bill — time from opening to
    /// closing, average and longest, for each employee. Only closed
    /// receipts on a table with a closing time count.
    /// </summary>
    public async Task<IReadOnlyList<TableTime>> TableTimeByUserAsync(
        DateOnly from, DateOnly to, CancellationToken cancellationToken = default)
    {
        // The julianday difference is in days; multiplying by 86400 gives seconds. For example,
        // 0.5 days gives 43200 s. CAST to INTEGER truncates the fractional second. Bills without
        // closed_at are excluded so the difference is never NULL.
        var rows = await _bridge.QueryAsync(
            "SELECT d.owner_user_id AS user_id,\r\n" +
            "       COALESCE(u.display_name, 'Корисник ' || d.owner_user_id) AS name,\r\n" +
            "       COUNT(*) AS bills,\r\n" +
            "       CAST(AVG((julianday(d.closed_at) - julianday(d.opened_at)) * 86400.0) AS INTEGER) AS average_seconds,\r\n" +
            "       CAST(MAX((julianday(d.closed_at) - julianday(d.opened_at)) * 86400.0) AS INTEGER) AS longest_seconds,\r\n" +
            "       COALESCE(SUM(d.total_minor), 0) AS total\r\n" +
            "  FROM document d\r\n" +
            "  LEFT JOIN md_user u ON u.id = d.owner_user_id\r\n" +
            " WHERE d.status = 'Closed' AND d.kind = 'Receipt'\r\n" +
            "   AND d.table_id IS NOT NULL\r\n" +
            "   AND d.closed_at IS NOT NULL\r\n" +
            "   AND d.business_date BETWEEN @from AND @to\r\n" +
            " GROUP BY d.owner_user_id, u.display_name\r\n" +
            " ORDER BY average_seconds DESC;",
            new Dictionary<string, object?> { ["from"] = from, ["to"] = to },
            cancellationToken).ConfigureAwait(false);
        return rows.Rows.Select(r => new TableTime(
            r.GetInt64("user_id") ?? 0, r.GetString("name") ?? string.Empty,
            (int)(r.GetInt64("bills") ?? 0),
            TimeSpan.FromSeconds(r.GetInt64("average_seconds") ?? 0),
            TimeSpan.FromSeconds(r.GetInt64("longest_seconds") ?? 0),
            new Money(r.GetInt64("total") ?? 0))).ToList();
    }
}

/// <summary>
/// A row of the control log: what happened, when, by whom, which
/// approver confirmed it, on which table, and the recorded details.
/// </summary>
public readonly record struct AuditRow(
    DateTime At, string Action, string User, string Approver,
    string TableName, string Details);

/// <summary>
/// Discounts for one employee in the report period: how many
/// bills and how much value was given. Share is the given value as a
/// percentage of turnover plus the given value.
/// </summary>
public readonly record struct DiscountTotal(
    long UserId, string Name, int Bills, Money Given, Money Turnover)
{
    /// <summary>
    /// Share is computed against list value (turnover plus given), not charged turnover. For
    /// example, given 200 and turnover 800 gives 200·100/1000 = 20%. Zero turnover returns 0 even
    /// if something was given, which avoids dividing by a sum that could be just the given value.
    /// </summary>
    public decimal Share => Turnover.Amount == 0
        ? 0 : Given.Amount * 100m / (Turnover.Amount + Given.Amount);
}
