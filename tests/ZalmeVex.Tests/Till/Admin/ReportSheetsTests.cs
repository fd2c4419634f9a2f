/*
 * Checks ReportSheets in two ways. The first loads every sheet for today with one open quick bill
 * and exports them to CSV, expecting each sheet's title followed by CRLF. The second uses TillDb
 * to pay one espresso in cash through OrderController. It then checks the words on the bill row
 * and the cash count in the summary for that business date.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data.Reports;
using ZalmeVex.Tests.Till.Ordering;
using ZalmeVex.Till;

namespace ZalmeVex.Tests.Till.Admin;

[Collection(nameof(TillServicesTests))]
public sealed class ReportSheetsTests
{
    [Fact]
    public Task TheReportsLoadEverySheetOverTheDatabase_AndExportThemAsCsv() => TillHost.RunAsync(async sp =>
    {
        await sp.GetRequiredService<SalesService>().OpenQuickBillAsync(1);
        var clock = sp.GetRequiredService<IClock>();
        var sheets = new ReportSheets(sp.GetRequiredService<DayReportService>(), sp.GetRequiredService<SupervisorReports>(), clock);
        var day = DateOnly.FromDateTime(clock.Now);
        await sheets.LoadAsync(day, day, 0);

        // The one quick bill opened above is the only row on the open sheet.
        Assert.Single(sheets.Open.Rows);
        Assert.NotEmpty(sheets.Summary);
        var csv = ReportSheets.Csv(sheets.All);
        Assert.All(sheets.All, sheet => Assert.Contains(sheet.Title + "\r\n", csv, StringComparison.Ordinal));
    });

    [Fact]
    public async Task TheBillsSheetAndThePaymentsLineUseTheClosedBillsWords()
    {
        await using var till = await TillDb.CreateAsync();
        var order = new OrderController(till.Sales, till.Services, TillDb.Marko, await till.Sales.OpenQuickBillAsync(TillDb.Marko.Id));
        await order.AddAsync(TillDb.Product(101, "Еспресо", 80m), 1m);
        // The queued answer is a cash payment for the order's full total, which PayAsync reads
        // from the dialogs.
        till.Dialogs.Answers.Enqueue(PaymentRules.Compose(PaymentType.Cash, order.Total, "", false, true, out _));
        Assert.True(await order.PayAsync(this));
        var bridge = till.Services.GetRequiredService<IDbBridge>();
        var sheets = new ReportSheets(new DayReportService(bridge), new SupervisorReports(bridge), till.Services.GetRequiredService<IClock>());

        await sheets.LoadAsync(order.Document.BusinessDate, order.Document.BusinessDate, 0);

        // Skip(1).Take(2) compares just the second and third cells of the single bill row.
        Assert.Equal(["Сметка", "Нефискална"], sheets.Bills.Rows.Single().Cells.Skip(1).Take(2));
        Assert.Contains("Готовина: 1", sheets.Summary);
    }
}
