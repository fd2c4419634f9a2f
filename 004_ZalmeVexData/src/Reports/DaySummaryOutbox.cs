/*
 * Builds a JSON summary of one day's trading for the ERP and queues it in the outbox table at most
 * once per day. BuildAsync gathers the day summary, discounts, cancelled lines and cash counts,
 * and writes amounts as invariant-culture strings. QueueAsync builds that payload, then inserts it
 * only when no outbox row with the same entity type and day key exists.
 */
using System.Globalization;
using System.Text.Json;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Data.Reports;

/// <summary>O relatório do dia, montado para ir para o ERP - uma entrada na caixa de saída por dia.</summary>
/// <remarks>
/// Só o resumo, nunca a lista de contas.
/// Chave de idempotência = o dia: reentregar não duplica.
/// </remarks>
public static class DaySummaryOutbox
{
    public const string EntityType = "DaySummary";

    /// <summary>
    /// Uses two decimals and a dot separator whatever the machine's culture, with no thousands
    /// grouping, so 1234.5 becomes "1234.50".
    /// </summary>
    internal static string Money(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

    public static async Task<string> BuildAsync(IDbBridge bridge, DateOnly day, CancellationToken cancellationToken = default)
    {
        // Each query gets the same day as both start and end, so it covers exactly that one day.
        var summary = await new DayReportService(bridge).SummaryAsync(day, day, cancellationToken).ConfigureAwait(false);
        var supervisor = new SupervisorReports(bridge);
        var discounts = await supervisor.DiscountsByUserAsync(day, day, cancellationToken).ConfigureAwait(false);
        var cancelled = await supervisor.CancelledLinesByUserAsync(day, day, cancellationToken).ConfigureAwait(false);
        var shifts = await CashCountPayload.OfDayAsync(bridge, day, cancellationToken).ConfigureAwait(false);

        // Discounts and cancelled lines are summed across users, so only day totals are sent;
        // byUser is ordered by total, highest first.
        return JsonSerializer.Serialize(new
        {
            day = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            turnover = Money(summary.Turnover.Amount),
            fiscalBills = summary.FiscalBills,
            fiscalTotal = Money(summary.FiscalTotal.Amount),
            nonFiscalBills = summary.NonFiscalBills,
            nonFiscalTotal = Money(summary.NonFiscalTotal.Amount),
            voidBills = summary.VoidBills,
            voidTotal = Money(summary.VoidTotal.Amount),
            openBills = summary.OpenBills,
            payments = summary.Payments.Select(p => new { type = p.Type, count = p.Count, total = Money(p.Total.Amount) }),
            discounts = Money(discounts.Sum(d => d.Given.Amount)),
            cancelledLines = cancelled.Sum(c => c.Lines),
            cancelledValue = Money(cancelled.Sum(c => c.Value.Amount)),
            byUser = summary.ByUser
                .OrderByDescending(u => u.Total.Amount)
                .Select(u => new { user = u.Name, bills = u.Bills, total = Money(u.Total.Amount) }),
            shifts
        });
    }

    /// <summary>Adiciona uma vez por dia.</summary>
    public static async Task QueueAsync(
        IDbBridge bridge, IIdGenerator ids, DateOnly day, DateTime now, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(bridge);
        ArgumentNullException.ThrowIfNull(ids);

        // The payload is built even when the day is already queued; the insert's guard then
        // discards it.
        var payload = await BuildAsync(bridge, day, cancellationToken).ConfigureAwait(false);
        // entity_id is the day as yyyy-MM-dd, the same value the NOT EXISTS check compares, so a
        // repeated call for that day inserts nothing.
        await bridge.ExecuteAsync(
            """
            INSERT INTO outbox (id, entity_type, entity_id, priority, payload_json, status, created_at)
            SELECT @id, @type, @day, 40, @payload, 'Pending', @createdAt
             WHERE NOT EXISTS (SELECT 1 FROM outbox WHERE entity_type = @type AND entity_id = @day);
            """,
            new Dictionary<string, object?>
            {
                ["id"] = ids.NewId(),
                ["type"] = EntityType,
                ["day"] = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["payload"] = payload,
                ["createdAt"] = now
            },
            cancellationToken).ConfigureAwait(false);
    }
}
