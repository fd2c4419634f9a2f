/*
 * Gathers, for one document and optionally the document it replaced, the audit-log and round facts
 * that describe a bill: the void approver, the latest bill discount, who discounted each line, the
 * confirmed rounds and the cancelled kitchen lines. ReadAsync first loads a map of people through
 * CashCountPayload.PeopleAsync. It then runs a fixed sequence of queries through IDbBridge, all
 * sharing one parameter dictionary, and resolves every user id to a (RemoteId, Name) pair through
 * Person. Rounds and cancelled lines are stored as anonymous objects, and money, quantities and
 * percentages become invariant-culture strings.
 */
using System.Globalization;
using System.Text.Json;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Stratus;

/// <summary>
/// The audit-derived facts covering a document that the operational tables do not carry: who
/// sent each line to the kitchen and who attended them, who approved the void of the original, the
/// bill discount and its approver, every line discount and its approver, and the audited
/// round-confirmation stamps.
/// </summary>
internal sealed class BillDetailsPayload
{
    /// <summary>
    /// Maps local user ids to a remote id and display name. It is set once by the constructor and
    /// read only through Person.
    /// </summary>
    private readonly Dictionary<long, (long RemoteId, string Name)> _people;

    private BillDetailsPayload(Dictionary<long, (long RemoteId, string Name)> people)
    {
        _people = people;
    }

    /// <summary>
    /// Stays "0.00" when ReadAsync finds no bill-level Discount audit row.
    /// </summary>
    public string BillDiscountPercent { get; private set; } = "0.00";
    /// <summary>
    /// When ReadAsync never assigns it (no original document), the tuple keeps its default, whose
    /// Name is null rather than the empty string that Person returns.
    /// </summary>
    public (long RemoteId, string Name) VoidApprovedBy { get; private set; }
    public (long RemoteId, string Name) BillDiscountBy { get; private set; }
    public (long RemoteId, string Name) BillDiscountApprovedBy { get; private set; }
    /// <summary>
    /// Keyed by line id. Rows arrive in ascending audit time, so a later discount on the same line
    /// overwrites an earlier one.
    /// </summary>
    public Dictionary<string, ((long RemoteId, string Name) By, (long RemoteId, string Name) ApprovedBy)>
        LineDiscounts { get; } = [];
    public List<object> Rounds { get; } = [];
    /// <summary>
    /// Maps a round number to its confirmation stamp. A repeated round number overwrites the
    /// earlier stamp here, while Rounds keeps every row.
    /// </summary>
    public Dictionary<int, string> RoundConfirmedAt { get; } = [];
    public List<object> CancelledLines { get; } = [];

    /// <summary>
    /// A null id and an id absent from the map both resolve to (0, "").
    /// </summary>
    public (long RemoteId, string Name) Person(long? localId) =>
        localId is { } id && _people.TryGetValue(id, out var person) ? person : (0, string.Empty);

    public static async Task<BillDetailsPayload> ReadAsync(
        IDbBridge bridge, string documentId, string? originalDocumentId, CancellationToken cancellationToken)
    {
        var details = new BillDetailsPayload(await CashCountPayload.PeopleAsync(bridge, cancellationToken).ConfigureAwait(false));
        // Every query reads this dictionary. @original is bound even when null, but only the void
        // query refers to it.
        var parameters = new Dictionary<string, object?> { ["id"] = documentId, ["original"] = originalDocumentId };
        if (!string.IsNullOrEmpty(originalDocumentId))
        {
            var voided = await bridge.QueryAsync(
                "SELECT approver_user_id FROM audit_log\n" +
                " WHERE entity = 'document' AND entity_id = @original AND action = 'BillVoided'\n" +
                " ORDER BY at DESC LIMIT 1;",
                parameters, cancellationToken).ConfigureAwait(false);
            // Uses the approver of the newest BillVoided row for the original. With no row, First
            // is null and the result is (0, "").
            details.VoidApprovedBy = details.Person(voided.First?.GetInt64("approver_user_id"));
        }
        var discount = await bridge.QueryAsync(
            "SELECT user_id, approver_user_id, data_json FROM audit_log\n" +
            " WHERE entity = 'document' AND entity_id = @id AND action = 'Discount'\n" +
            " ORDER BY at DESC LIMIT 1;",
            parameters, cancellationToken).ConfigureAwait(false);
        // Only the newest Discount row for this document counts, because of ORDER BY at DESC LIMIT
        // 1.
        if (discount.First is { } discountRow)
        {
            details.BillDiscountPercent = Percent(discountRow.GetString("data_json"));
            details.BillDiscountBy = details.Person(discountRow.GetInt64("user_id"));
            details.BillDiscountApprovedBy = details.Person(discountRow.GetInt64("approver_user_id"));
        }
        // The IN subquery limits the audit rows to lines that belong to this document.
        var lineDiscounts = await bridge.QueryAsync(
            "SELECT a.entity_id, a.user_id, a.approver_user_id FROM audit_log a\n" +
            " WHERE a.entity = 'document_line' AND a.action = 'Discount'\n" +
            "   AND a.entity_id IN (SELECT id FROM document_line WHERE document_id = @id)\n" +
            " ORDER BY a.at;",
            parameters, cancellationToken).ConfigureAwait(false);
        foreach (var row in lineDiscounts.Rows)
            details.LineDiscounts[row.GetString("entity_id") ?? string.Empty] =
                (details.Person(row.GetInt64("user_id")), details.Person(row.GetInt64("approver_user_id")));
        var rounds = await bridge.QueryAsync(
            "SELECT round_no, confirmed_at, confirmed_by_user_id FROM document_round\n" +
            " WHERE document_id = @id ORDER BY round_no;",
            parameters, cancellationToken).ConfigureAwait(false);
        foreach (var row in rounds.Rows)
        {
            // A missing round number is recorded as round 0.
            var roundNo = row.GetInt32("round_no") ?? 0;
            var confirmedAt = CashCountPayload.Stamp(row.GetDateTime("confirmed_at"));
            var by = details.Person(row.GetInt64("confirmed_by_user_id"));
            details.RoundConfirmedAt[roundNo] = confirmedAt;
            details.Rounds.Add(new { roundNo, confirmedAt, byRemoteId = by.RemoteId, byName = by.Name });
        }
        // Builds an SQL list literal from the constant Struck names, such as 'LineCancelled',
        // 'LineReduced', to embed in the IN clauses below.
        var struck = "'" + string.Join("', '", Struck) + "'";
        // For each cancelled line with round_no above 0, both correlated subqueries pick the
        // struck audit row whose time is nearest to cancelled_at. When moved_from_line_id is set,
        // they look at that source line, so asked_by and action come from the same ordering.
        var cancelled = await bridge.QueryAsync(
            $"SELECT l.id, IFNULL(p.remote_id, 0) AS product_remote_id, l.code, l.name, l.cancelled_qty, l.unit_price_minor,\n" +
            $"       l.total_minor, l.round_no, l.added_by_user_id, l.cancelled_by_user_id, l.cancelled_at, l.cancel_reason,\n" +
            $"       (SELECT a.user_id FROM audit_log a\n" +
            $"         WHERE a.entity = 'document_line' AND a.entity_id = IFNULL(l.moved_from_line_id, l.id)\n" +
            $"           AND a.action IN ({struck})\n" +
            $"         ORDER BY ABS(julianday(a.at) - julianday(l.cancelled_at)) LIMIT 1) AS asked_by,\n" +
            $"       (SELECT a.action FROM audit_log a\n" +
            $"         WHERE a.entity = 'document_line' AND a.entity_id = IFNULL(l.moved_from_line_id, l.id)\n" +
            $"           AND a.action IN ({struck})\n" +
            $"         ORDER BY ABS(julianday(a.at) - julianday(l.cancelled_at)) LIMIT 1) AS action\n" +
            $"  FROM document_line l\n" +
            $"  LEFT JOIN md_product p ON p.id = l.product_id\n" +
            $" WHERE l.document_id = @id AND l.status = 'Cancelled' AND l.round_no > 0\n" +
            $" ORDER BY l.cancelled_at;",
            parameters, cancellationToken).ConfigureAwait(false);
        foreach (var row in cancelled.Rows)
        {
            var addedBy = details.Person(row.GetInt64("added_by_user_id"));
            var cancelledBy = details.Person(row.GetInt64("cancelled_by_user_id"));
            // With no matching audit row, the person who cancelled the line is also reported as
            // the one who asked.
            var askedBy = row.GetInt64("asked_by") is { } asked ? details.Person(asked) : cancelledBy;
            var action = row.GetString("action");
            // The quantity is stored in thousandths, so 1500 becomes "1.500". A line counts as
            // afterPreBill when the matched action ends in AfterPreBill.
            details.CancelledLines.Add(new
            {
                lineId = row.GetString("id") ?? string.Empty,
                productRemoteId = row.GetInt64("product_remote_id") ?? 0,
                code = row.GetString("code") ?? string.Empty,
                name = row.GetString("name") ?? string.Empty,
                qty = ((decimal)(row.GetInt64("cancelled_qty") ?? 0) / 1000m).ToString("0.000", CultureInfo.InvariantCulture),
                unitMinor = Money(row.GetInt64("unit_price_minor") ?? 0),
                lineMinor = Money(row.GetInt64("total_minor") ?? 0),
                roundNo = row.GetInt32("round_no") ?? 0,
                addedByRemoteId = addedBy.RemoteId,
                addedByName = addedBy.Name,
                askedByRemoteId = askedBy.RemoteId,
                askedByName = askedBy.Name,
                cancelledByRemoteId = cancelledBy.RemoteId,
                cancelledByName = cancelledBy.Name,
                cancelledAt = CashCountPayload.Stamp(row.GetDateTime("cancelled_at")),
                afterPreBill = action?.EndsWith("AfterPreBill", StringComparison.Ordinal) ?? false,
                reason = row.GetString("cancel_reason") ?? string.Empty
            });
        }
        return details;
    }

    /// <summary>The stored discount percentage at its stored two decimals, from the audit row's own data-json.</summary>
    private static string Percent(string? json)
    {
        // A null or empty payload means no percentage and yields "0.00".
        if (string.IsNullOrEmpty(json)) return "0.00";
        try
        {
            using var document = JsonDocument.Parse(json);
            // The percent must be a JSON string: {"percent":"7.5"} gives "7.50", while a numeric
            // 7.5 or a missing property gives "0.00".
            return document.RootElement.TryGetProperty("percent", out var value)
                && value.ValueKind == JsonValueKind.String
                && decimal.TryParse(value.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var percent)
                    ? percent.ToString("0.00", CultureInfo.InvariantCulture)
                    : "0.00";
        }
        catch (JsonException)
        {
            // Malformed JSON is reported as a zero discount instead of failing the whole read.
            return "0.00";
        }
    }

    /// <summary>
    /// Converts minor units to two decimals: 1250 gives "12.50" and -5 gives "-0.05".
    /// </summary>
    private static string Money(long minor) =>
        ((decimal)minor / 100m).ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Audit actions that count as striking a line. The two names ending in AfterPreBill set the
    /// afterPreBill flag on cancelled lines.
    /// </summary>
    private static readonly string[] Struck =
        ["LineCancelled", "LineCancelledAfterPreBill", "LineReduced", "LineReducedAfterPreBill"];
}
