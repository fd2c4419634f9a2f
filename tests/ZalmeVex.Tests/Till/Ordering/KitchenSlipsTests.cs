/*
 * Checks how a confirmed round is split into kitchen slips by station, over the services that
 * TillDb builds. Each product goes to the station it is routed to, and anything unrouted goes to
 * the default station. A slip that cannot print is recorded as a failure for its bill, and the
 * order can reprint it later. A switch in the station printer setup also sends a copy of each
 * whole round to the till's own printer, which writes to TillDb.SlipFile.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data.Stores;
using ZalmeVex.Till;

namespace ZalmeVex.Tests.Till.Ordering;

public sealed class KitchenSlipsTests
{
    /// <summary>
    /// Product 301 is routed to the kitchen, and the espresso (101) falls to the bar as the default
    /// station. The bar has no printer key of its own, so its slip is written to the till's slip
    /// file, while the kitchen's slip goes to its printer.
    /// </summary>
    [Fact]
    public async Task A_round_goes_to_each_station_and_a_slip_that_failed_is_printed_again_from_the_bill()
    {
        await using var till = await TillDb.CreateAsync();
        var stations = new SqliteStationStore(till.Services.GetRequiredService<IDbBridge>());
        var bar = await stations.AddAsync("Шанк", null);
        await stations.SetDefaultAsync(bar);
        var kitchen = await stations.AddAsync("Кујна", null);
        await stations.RouteProductAsync(301, kitchen);
        var kitchenFile = Path.Combine(Path.GetTempPath(), $"zv-kitchen-{Guid.NewGuid():N}.txt");
        var settings = till.Services.GetRequiredService<ISettingsStore>();
        // The kitchen's printer does not answer: its slip fails.
        await settings.SetAsync(KitchenSlips.PrinterKey(kitchen), "127.0.0.1:1");

        var bill = await till.Sales.OpenBillAsync(TillDb.Marko.Id, Guid.NewGuid(), "Маса 2");
        var order = new OrderController(till.Sales, till.Services, TillDb.Marko, bill);
        await order.AddAsync(TillDb.Product(101, "Еспресо", 80m), 1m);
        await order.AddAsync(TillDb.Product(301, "Пица", 450m), 1m);
        // The round counts as unsuccessful as soon as one station's slip fails, even though the
        // other slips have printed.
        var slip = await order.ConfirmRoundAsync();

        Assert.False(slip.Success);
        var barSlip = await File.ReadAllTextAsync(till.SlipFile);
        Assert.Contains("Еспресо", barSlip);
        Assert.DoesNotContain("Пица", barSlip);
        // The failure is kept per station against the bill, so exactly one entry is expected, and
        // it is the kitchen's.
        var failed = Assert.Single(await till.Services.GetRequiredService<KitchenSlips>().FailedAsync(bill.Id));
        Assert.Equal(kitchen, failed.StationId);

        // Once the kitchen's printer is right, the bill offers the failed slip and prints it.
        await settings.SetAsync(KitchenSlips.PrinterKey(kitchen), kitchenFile);
        // This is the cashier's yes to the question asking whether to reprint the failed slip,
        // which OfferFailedSlipsAsync is expected to ask once.
        till.Dialogs.Answers.Enqueue(true);
        await order.OfferFailedSlipsAsync(this);
        Assert.Contains("Пица", await File.ReadAllTextAsync(kitchenFile));
        // A successful reprint must clear the failure, or the bill would keep offering the slip.
        Assert.Empty(await till.Services.GetRequiredService<KitchenSlips>().FailedAsync(bill.Id));
        File.Delete(kitchenFile);
    }

    [Fact]
    public async Task With_the_full_order_switch_the_whole_round_also_prints_on_the_tills_printer()
    {
        await using var till = await TillDb.CreateAsync();
        var stations = new SqliteStationStore(till.Services.GetRequiredService<IDbBridge>());
        await stations.SetDefaultAsync(await stations.AddAsync("Шанк", null));
        // A single station was added, so Single both finds it and asserts that no other station
        // exists.
        var bar = (await stations.GetAsync()).Stations.Single();
        var barFile = Path.Combine(Path.GetTempPath(), $"zv-bar-{Guid.NewGuid():N}.txt");
        // Only the settings store and the dialogs are needed to save printer assignments, so the
        // other dependencies are passed as null.
        var setup = new StationPrinterSetup(till.Services.GetRequiredService<ISettingsStore>(), till.Dialogs, null, null, null);
        var bill = await till.Sales.OpenBillAsync(TillDb.Marko.Id, Guid.NewGuid(), "Маса 4");
        var order = new OrderController(till.Sales, till.Services, TillDb.Marko, bill);
        try
        {
            // Switched off, the round goes to the station's printer alone.
            await setup.SaveAsync(this, [(bar, barFile)], 8, 15, false);
            await order.AddAsync(TillDb.Product(101, "Еспресо", 80m), 1m);
            Assert.True((await order.ConfirmRoundAsync()).Success);
            // While the switch is off, nothing is written to the till's slip file, so the file is
            // never created.
            Assert.False(File.Exists(till.SlipFile));

            // Switched on, the table's copy of the whole round prints on the till's own printer too.
            await setup.SaveAsync(this, [(bar, barFile)], 8, 15, true);
            await order.AddAsync(TillDb.Product(102, "Кола", 120m), 1m);
            Assert.True((await order.ConfirmRoundAsync()).Success);
            Assert.Contains("Кола", await File.ReadAllTextAsync(barFile));
            var full = await File.ReadAllTextAsync(till.SlipFile);
            Assert.Contains("Кола", full);
            // The full copy holds only the round just confirmed, so the cola appears and the
            // espresso from the earlier round does not.
            Assert.DoesNotContain("Еспресо", full);
        }
        finally
        {
            // The bar file belongs to this test and is deleted here. TillDb removes its own slip
            // file when it is disposed.
            File.Delete(barFile);
        }
    }
}
