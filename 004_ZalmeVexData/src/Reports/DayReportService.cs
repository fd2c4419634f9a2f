/*
 * Builds sales reports for an inclusive range of business dates by running SQL through the
 * injected IDbBridge and mapping each result row into a report record. SummaryAsync runs two
 * queries of its own, one over closed documents grouped by kind and fiscal mode and one over open
 * and paying documents, then awaits PaymentsAsync and ByUserAsync in turn and stores their lists
 * on the same DaySummary. The payment, per-user and product queries subtract voids inside SQL,
 * while DaySummary keeps voids in a bucket of their own that Turnover subtracts. Null columns are
 * read as zero or an empty string, so missing data never throws during mapping.
 */
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Data.Reports;

/// <summary>
/// Aggregated totals of one business day. Fiscal and non-fiscal bills are kept apart, voids stand
/// against the sales.
/// </summary>
public sealed class DayReportService(IDbBridge bridge)
{
    private readonly IDbBridge _bridge = bridge;

    public async Task<DaySummary> SummaryAsync(DateOnly from, DateOnly to,
                                               CancellationToken cancellationToken = default)
    {
        // Both summary queries share this dictionary, and its keys must match @from and @to.
        // BETWEEN includes both ends, so passing the same date twice reports a single day.
        Dictionary<string, object?> range = new()
        {
            ["from"] = from,
            ["to"] = to
        };

        // Returns one row per kind and fiscal-mode pair of closed documents, so a day with fiscal
        // and non-fiscal receipts plus fiscal voids yields three rows.
        DbResult totals = await _bridge.QueryAsync(
            """
            SELECT d.kind, d.fiscal_mode, COUNT(*) AS bills, SUM(d.total_minor) AS total
              FROM document d
             WHERE d.status = 'Closed' AND d.business_date BETWEEN @from AND @to
             GROUP BY d.kind, d.fiscal_mode;
            """,
            range, cancellationToken).ConfigureAwait(false);

        DaySummary summary = new() { From = from, To = to };
        foreach (DbRow row in totals.Rows)
        {
            // A null kind or mode becomes empty, which matches none of the named cases and lands
            // in the non-fiscal bucket.
            string kind = row.GetString("kind") ?? string.Empty;
            string mode = row.GetString("fiscal_mode") ?? string.Empty;
            int bills = (int)row.GetInt64("bills").GetValueOrDefault();
            Money total = new(row.GetInt64("total").GetValueOrDefault());

            // Void is tested before the fiscal mode, so fiscal and non-fiscal voids share one
            // bucket. Example: rows (Receipt, Fiscal, 3, 1500), (Receipt, NonFiscal, 2, 400) and
            // (Void, Fiscal, 1, 200) give FiscalTotal 1500, NonFiscalTotal 400, VoidTotal 200 and
            // Turnover 1700.
            if (kind == "Void")
            {
                summary.VoidBills += bills;
                summary.VoidTotal += total;
            }
            else if (kind == "WriteOff" || kind == "StockTake")
            {
                // A write-off and a stock-taking are warehouse events that carry no money at all: a count
                // dated today with everything `Active` would otherwise be folded into the day's sales and
                // finish as an empty bill on the reconciliation book.
                continue;
            }
            else if (mode == "Fiscal")
            {
                // Adds rather than assigns because any other kind with the same mode arrives as
                // its own row.
                summary.FiscalBills += bills;
                summary.FiscalTotal += total;
            }
            else
            {
                // Any mode that is not exactly "Fiscal" lands here, empty ones included.
                summary.NonFiscalBills += bills;
                summary.NonFiscalTotal += total;
            }
        }

        // Counts open and paying documents, but values them by the sum of their active lines
        // rather than the stored document total. COALESCE turns "no lines" into 0.
        DbResult open = await _bridge.QueryAsync(
            """
            SELECT COUNT(*) AS bills,
                   COALESCE((
                       SELECT SUM(l.total_minor)
                         FROM document_line l
                         JOIN document od ON od.id = l.document_id
                        WHERE od.status IN ('Open', 'Paying')
                          AND od.business_date BETWEEN @from AND @to
                          AND l.status = 'Active'), 0) AS total
              FROM document d
             WHERE d.status IN ('Open', 'Paying') AND d.business_date BETWEEN @from AND @to;
            """,
            range, cancellationToken).ConfigureAwait(false);
        // The query has no GROUP BY, so it returns one row even when nothing is open. The null
        // fallback only covers an empty result.
        summary.OpenBills = (int)(open.First?.GetInt64("bills") ?? 0);
        summary.OpenTotal = new Money(open.First?.GetInt64("total") ?? 0);

        summary.Payments = await PaymentsAsync(from, to, cancellationToken).ConfigureAwait(false);
        summary.ByUser = await ByUserAsync(from, to, cancellationToken).ConfigureAwait(false);
        return summary;
    }

    /// <summary>
    /// One row per payment type, sorted by type. Count includes payments on voids, while their
    /// amounts are negated in the sum. Example: Cash 1000 on a receipt and Cash 300 on a void give
    /// Count 2 and Total 700.
    /// </summary>
    public async Task<IReadOnlyList<PaymentTotal>> PaymentsAsync(DateOnly from, DateOnly to,
                                                                 CancellationToken cancellationToken = default)
    {
        DbResult result = await _bridge.QueryAsync(
            """
            SELECT p.type,
                   COUNT(*) AS count,
                   SUM(CASE WHEN d.kind = 'Void' THEN -p.amount_minor ELSE p.amount_minor END) AS total
              FROM document_payment p
              JOIN document d ON d.id = p.document_id
             WHERE d.status = 'Closed' AND d.business_date BETWEEN @from AND @to
             GROUP BY p.type
             ORDER BY p.type;
            """,
            new Dictionary<string, object?> { ["from"] = from, ["to"] = to }, cancellationToken)
            .ConfigureAwait(false);

        return result.Rows.Select(r => new PaymentTotal(
            r.GetString("type") ?? string.Empty,
            (int)r.GetInt64("count").GetValueOrDefault(),
            new Money(r.GetInt64("total").GetValueOrDefault()))).ToList();
    }

    /// <summary>
    /// Only closed Receipt and Void documents are counted, grouped per owner. Bills leaves voids
    /// out, Voids counts only them, and Total nets them off. A user with no md_user row gets a
    /// fixed prefix followed by the id as a name. The cash subquery matches documents of the same
    /// owner by status, date and Cash type, with no filter on kind. Rows are sorted by netted
    /// total, highest first.
    /// </summary>
    public async Task<IReadOnlyList<UserTotal>> ByUserAsync(DateOnly from, DateOnly to,
                                                            CancellationToken cancellationToken = default)
    {
        DbResult result = await _bridge.QueryAsync(
            """
            SELECT d.owner_user_id AS user_id,
                   COALESCE(u.display_name, 'Корисник ' || d.owner_user_id) AS name,
                   SUM(CASE WHEN d.kind = 'Void' THEN 0 ELSE 1 END) AS bills,
                   SUM(CASE WHEN d.kind = 'Void' THEN 1 ELSE 0 END) AS voids,
                   SUM(CASE WHEN d.kind = 'Void' THEN -d.total_minor ELSE d.total_minor END) AS total,
                   COALESCE((
                       SELECT SUM(CASE WHEN d2.kind = 'Void' THEN -p.amount_minor ELSE p.amount_minor END)
                         FROM document_payment p
                         JOIN document d2 ON d2.id = p.document_id
                        WHERE d2.owner_user_id = d.owner_user_id
                          AND d2.status = 'Closed'
                          AND d2.business_date BETWEEN @from AND @to
                          AND p.type = 'Cash'), 0) AS cash
              FROM document d
              LEFT JOIN md_user u ON u.id = d.owner_user_id
             WHERE d.status = 'Closed' AND d.kind IN ('Receipt', 'Void')
               AND d.business_date BETWEEN @from AND @to
             GROUP BY d.owner_user_id, u.display_name
             ORDER BY total DESC;
            """,
            new Dictionary<string, object?> { ["from"] = from, ["to"] = to }, cancellationToken)
            .ConfigureAwait(false);

        // A null owner id maps to 0.
        return result.Rows.Select(r => new UserTotal(
            r.GetInt64("user_id").GetValueOrDefault(),
            r.GetString("name") ?? string.Empty,
            (int)r.GetInt64("bills").GetValueOrDefault(),
            (int)r.GetInt64("voids").GetValueOrDefault(),
            new Money(r.GetInt64("total").GetValueOrDefault()),
            new Money(r.GetInt64("cash").GetValueOrDefault()))).ToList();
    }

    /// <summary>
    /// Closed lines by product for a period, the feed of the product report. Lines of a void count
    /// with a minus, so a void stands against its receipt under the same product.
    /// </summary>
    public async Task<IReadOnlyList<ProductSale>> ProductSalesAsync(DateOnly from, DateOnly to,
                                                                    long? userId = null, CancellationToken cancellationToken = default)
    {
        // A null userId makes the @userId IS NULL test true, so every owner is included. Lines are
        // grouped by code and name together, so one code sold under two names gives two rows.
        // Cancelled lines add nothing to quantity or total; they add cancelled_qty, or their whole
        // quantity when that is null, to cancelled, and this is not negated on voids. Example: a
        // receipt line of 3, a void line of 1 and a cancelled line of 2 with no cancelled_qty give
        // quantity 2 and cancelled 2.
        DbResult result = await _bridge.QueryAsync(
            """
            SELECT l.code,
                   l.name,
                   SUM(CASE WHEN l.status <> 'Active' THEN 0
                            WHEN d.kind = 'Void' THEN -l.quantity ELSE l.quantity END) AS quantity,
                   SUM(CASE WHEN l.status <> 'Active' THEN 0
                            WHEN d.kind = 'Void' THEN -l.total_minor ELSE l.total_minor END) AS total,
                   -- what was struck off lives on the cancelled rows; the active ones never carry it, so a filter
                   -- on 'Active' left this column at zero for every product
                   SUM(CASE WHEN l.status = 'Cancelled' THEN IFNULL(l.cancelled_qty, l.quantity) ELSE 0 END) AS cancelled
              FROM document_line l
              JOIN document d ON d.id = l.document_id
             WHERE d.status = 'Closed' AND d.kind IN ('Receipt', 'Void')
               AND d.business_date BETWEEN @from AND @to
               AND l.status IN ('Active', 'Cancelled')
               AND (@userId IS NULL OR d.owner_user_id = @userId)
             GROUP BY l.code, l.name
             ORDER BY total DESC;
            """,
            new Dictionary<string, object?> { ["from"] = from, ["to"] = to, ["userId"] = userId },
            cancellationToken).ConfigureAwait(false);

        return result.Rows.Select(r => new ProductSale(
            r.GetString("code") ?? string.Empty,
            r.GetString("name") ?? string.Empty,
            new Quantity(r.GetInt64("quantity").GetValueOrDefault()),
            new Money(r.GetInt64("total").GetValueOrDefault()),
            new Quantity(r.GetInt64("cancelled").GetValueOrDefault()))).ToList();
    }

    /// <summary>
    /// Closed documents of a period, newest first, the feed of the bill-level report.
    /// </summary>
    public async Task<IReadOnlyList<BillRow>> BillsAsync(DateOnly from, DateOnly to,
                                                         CancellationToken cancellationToken = default)
    {
        // One row per closed receipt or void, newest first. Unlike the other queries, total_minor
        // is returned as stored, so voids are not negated here.
        DbResult result = await _bridge.QueryAsync(
            """
            SELECT d.id, d.kind, d.number, d.fiscal_mode, d.table_name, d.total_minor, d.closed_at,
                   d.owner_user_id,
                   COALESCE(u.display_name, 'Корисник ' || d.owner_user_id) AS name
              FROM document d
              LEFT JOIN md_user u ON u.id = d.owner_user_id
             WHERE d.status = 'Closed' AND d.kind IN ('Receipt', 'Void')
               AND d.business_date BETWEEN @from AND @to
             ORDER BY d.closed_at DESC;
            """,
            new Dictionary<string, object?> { ["from"] = from, ["to"] = to }, cancellationToken)
            .ConfigureAwait(false);

        // A missing id becomes Guid.Empty, and closed_at is passed through exactly as the bridge
        // reads it.
        return result.Rows.Select(r => new BillRow(
            r.GetGuid("id") ?? Guid.Empty,
            r.GetString("kind") ?? string.Empty,
            (int)r.GetInt64("number").GetValueOrDefault(),
            r.GetString("fiscal_mode") ?? string.Empty,
            r.GetString("table_name") ?? string.Empty,
            r.GetString("name") ?? string.Empty,
            new Money(r.GetInt64("total_minor").GetValueOrDefault()),
            r.GetDateTime("closed_at"))).ToList();
    }

    /// <summary>
    /// Lines of one bill, for its detail card.
    /// </summary>
    public async Task<IReadOnlyList<BillLineRow>> BillLinesAsync(Guid documentId,
                                                                 CancellationToken cancellationToken = default)
    {
        // Returns every line of the document whatever its status, in round order and then line
        // order. cancelled_by is empty when no canceller is recorded or the user row is missing.
        DbResult result = await _bridge.QueryAsync(
            """
            SELECT l.name, l.quantity, l.unit_price_minor, l.total_minor, l.status,
                   l.cancelled_qty, l.cancel_reason, l.round_no,
                   COALESCE(u.display_name, '') AS cancelled_by
              FROM document_line l
              LEFT JOIN md_user u ON u.id = l.cancelled_by_user_id
             WHERE l.document_id = @id
             ORDER BY l.round_no, l.line_no;
            """,
            new Dictionary<string, object?> { ["id"] = documentId }, cancellationToken)
            .ConfigureAwait(false);

        // The cancelled flag is true for any status other than Active, and a null status counts as
        // Active.
        return result.Rows.Select(r => new BillLineRow(
            r.GetString("name") ?? string.Empty,
            new Quantity(r.GetInt64("quantity").GetValueOrDefault()),
            new Money(r.GetInt64("unit_price_minor").GetValueOrDefault()),
            new Money(r.GetInt64("total_minor").GetValueOrDefault()),
            (r.GetString("status") ?? "Active") != "Active",
            new Quantity(r.GetInt64("cancelled_qty").GetValueOrDefault()),
            r.GetString("cancel_reason") ?? string.Empty,
            r.GetString("cancelled_by") ?? string.Empty,
            (int)r.GetInt64("round_no").GetValueOrDefault())).ToList();
    }
}

/// <summary>
/// Totals of one day, fiscal apart from non-fiscal.
/// </summary>
public sealed class DaySummary
{
    public DateOnly From { get; set; }
    public DateOnly To { get; set; }
    public int FiscalBills { get; set; }
    public Money FiscalTotal { get; set; }
    public int NonFiscalBills { get; set; }
    public Money NonFiscalTotal { get; set; }
    public int VoidBills { get; set; }
    public Money VoidTotal { get; set; }
    /// <summary>
    /// OpenBills and OpenTotal come from the second query in SummaryAsync, which values open
    /// documents by their active lines.
    /// </summary>
    public int OpenBills { get; set; }
    public Money OpenTotal { get; set; }

    /// <summary>
    /// Fiscal and non-fiscal together, less the voids.
    /// </summary>
    public Money Turnover => FiscalTotal + NonFiscalTotal - VoidTotal;

    /// <summary>
    /// Both lists start empty and stay empty unless SummaryAsync assigns them.
    /// </summary>
    public IReadOnlyList<PaymentTotal> Payments { get; set; } = Array.Empty<PaymentTotal>();
    public IReadOnlyList<UserTotal> ByUser { get; set; } = Array.Empty<UserTotal>();
}

/// <summary>
/// Total is netted, with payments on voids subtracted, while Count includes those payments.
/// </summary>
public readonly record struct PaymentTotal(string Type, int Count, Money Total);

/// <summary>
/// Bills excludes voids, Voids counts them, and both Total and Cash are netted against voids.
/// </summary>
public readonly record struct UserTotal(long UserId, string Name, int Bills, int Voids, Money Total,
                                        Money Cash);

/// <summary>
/// One product of the product report: quantity sold, its total and what was cancelled of it.
/// </summary>
public readonly record struct ProductSale(string Code, string Name, Quantity Quantity, Money Total,
                                          Quantity Cancelled);
