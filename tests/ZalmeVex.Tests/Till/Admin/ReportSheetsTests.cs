using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data.Reports;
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

        Assert.Single(sheets.Open.Rows);
        Assert.NotEmpty(sheets.Summary);
        var csv = ReportSheets.Csv(sheets.All);
        Assert.All(sheets.All, sheet => Assert.Contains(sheet.Title + "\r\n", csv, StringComparison.Ordinal));
    });
}
