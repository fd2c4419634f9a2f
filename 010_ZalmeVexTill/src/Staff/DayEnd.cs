using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Data.Reports;

namespace ZalmeVex.Till;

/// <summary>How a Z ended: whether the day was closed, what to say, and the device's figures.</summary>
public sealed record DayEndOutcome(bool Closed, string? Message, FiscalReportResult? Report);

/// <summary>
/// The end of the fiscal day. X prints the day's figures and closes nothing. Z is refused while
/// bills are open or a fiscal receipt is unresolved; then the device closes its day and the
/// closure is kept (fiscal_closure, and the outbox for the back office).
/// </summary>
public sealed class DayEnd(IServiceProvider services, ITillDialogs dialogs)
{
    /// <summary>The X report: the figures of the open day.</summary>
    public async Task<FiscalReportResult> XAsync() => Reports is { } reports
        ? await reports.RunXReportAsync().ConfigureAwait(false)
        : FiscalReportResult.Failed("Фискалниот уред не печати извештаи.");

    /// <summary>The Z report: closes the fiscal day once the supervisor confirms it.</summary>
    public async Task<DayEndOutcome> ZAsync(object owner, UserInfo user)
    {
        if (Reports is not { } reports) return new(false, "Фискалниот уред не печати извештаи.", null);
        var approver = user.IsSupervisor ? user : await dialogs.SupervisorAsync(owner, "Затвори ден (Z)");
        if (approver is null) return new(false, null, null);
        var open = (await services.GetRequiredService<IDocumentStore>().GetOpenAsync())
            .Where(d => d.Kind is DocumentKind.Receipt or DocumentKind.Void).ToList();
        if (open.Count > 0)
            return new(false, $"Има {open.Count} отворени сметки. Наплатете ги или откажете ги пред Z.", null);
        if (services.GetService<FiscalPrintQueue>() is { } queue
            && (await queue.RecoverAsync()).Count > 0)
            return new(false, "Има фискална сметка што не е разрешена. Проверете го уредот.", null);
        if (!await dialogs.AskAsync(owner, "Да се затвори фискалниот ден (Z)? Ова не може да се врати.", "Затвори ден")
                .ConfigureAwait(false))
            return new(false, null, null);

        var report = await reports.RunZReportAsync().ConfigureAwait(false);
        if (!report.Success) return new(false, report.ErrorMessage ?? "Апаратот не одговори.", report);
        await KeepAsync(report, approver).ConfigureAwait(false);
        return new(true, $"Денот е затворен. Z-извештај бр. {report.Number}.", report);
    }

    private IFiscalReports? Reports => services.GetService<IFiscalReports>() ?? services.GetService<IFiscalDevice>() as IFiscalReports;

    /// <summary>
    /// The closure row (under the latest day of fiscal bills it closes, today when there are
    /// none, so a Z taken the next morning closes the day before), its outbox entries for the back
    /// office (the closure and the day's summary), the audit, and the backup copy after a Z.
    /// </summary>
    private async Task KeepAsync(FiscalReportResult report, UserInfo approver)
    {
        var clock = services.GetRequiredService<IClock>();
        var ids = services.GetRequiredService<IIdGenerator>();
        var bridge = services.GetRequiredService<IDbBridge>();
        var now = clock.Now;
        var id = ids.NewId();
        var unclosed = (await bridge.QueryAsync("""
            SELECT MAX(business_date) AS day FROM document
             WHERE status = 'Closed' AND fiscal_mode = 'Fiscal'
               AND business_date NOT IN (SELECT business_date FROM fiscal_closure WHERE business_date IS NOT NULL);
            """).ConfigureAwait(false)).First?.GetString("day");
        var day = DateOnly.TryParse(unclosed, out var last) ? last : services.GetRequiredService<BusinessDay>().DateOf(now);
        var totals = JsonSerializer.Serialize(report.ByVatGroup.ToDictionary(g => g.Key.ToString(), g => g.Value.ToWire()));
        await bridge.ExecuteBatchAsync(
        [
            new DbCommand("""
                INSERT INTO fiscal_closure (id, device_id, business_date, z_number, totals_json, created_at)
                VALUES (@id, @device, @day, @number, @totals, @at);
                """, new Dictionary<string, object?>
            {
                ["id"] = id.ToString(), ["device"] = services.GetService<IFiscalDevice>()?.Name,
                ["day"] = day, ["number"] = report.Number,
                ["totals"] = totals, ["at"] = now,
            }),
            new DbCommand("""
                INSERT INTO outbox (id, entity_type, entity_id, priority, payload_json, status, created_at)
                VALUES (@id, 'FiscalClosure', @closure, 30, @payload, 'Pending', @at);
                """, new Dictionary<string, object?>
            {
                ["id"] = ids.NewId(), ["closure"] = id.ToString(),
                ["payload"] = JsonSerializer.Serialize(new { closureId = id, zNumber = report.Number, total = report.Total.ToWire() }),
                ["at"] = now,
            }),
        ]).ConfigureAwait(false);
        await DaySummaryOutbox.QueueAsync(bridge, ids, day, now).ConfigureAwait(false);
        if (services.GetService<IAuditLog>() is { } audit)
            await audit.WriteAsync("DayClosed", "fiscal_closure", id.ToString(), approver.Id,
                data: new { report.Number, Total = report.Total.Minor }).ConfigureAwait(false);
        // A second till's database is the master's: the master backs it up.
        if (services.GetService<TillOptions>()?.Client is null && services.GetService<DatabaseBackup>() is { } backup)
            await backup.AfterClosureAsync(now).ConfigureAwait(false);
    }
}
