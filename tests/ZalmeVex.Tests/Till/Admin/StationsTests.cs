/*
 * Tests the station admin page in two ways. On a TillDb database, a printer typed for a kitchen
 * station is tested, saved, and then receives that station's round slips instead of the till's own
 * slip file; removing the station drops the setting. Against the Stratus stub fixture, once the
 * plan check has run on the TillHost services, stations resolve as local, so the page is not
 * opened. The editor and the setup use separate objects, but each reads the same database through
 * IDbBridge and ISettingsStore.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data.Stores;
using ZalmeVex.Printing;
using ZalmeVex.Stratus;
using ZalmeVex.Tests.Stratus;
using ZalmeVex.Tests.Till.Ordering;
using ZalmeVex.Till;

namespace ZalmeVex.Tests.Till.Admin;

[Collection(nameof(TillServicesTests))]
public sealed class StationsTests(StratusStubFixture stub) : IClassFixture<StratusStubFixture>
{
    [Fact]
    public async Task AStationPrinterSetOnThePage_IsWhereItsSlipsPrint_UntilTheStationIsRemoved()
    {
        await using var till = await TillDb.CreateAsync();
        var editor = new SqliteStationStore(till.Services.GetRequiredService<IDbBridge>());
        await editor.SetDefaultAsync(await editor.AddAsync("Кујна", null));
        var station = (await editor.GetAsync()).Stations.Single();
        var setup = new StationPrinterSetup(till.Services.GetRequiredService<ISettingsStore>(), till.Dialogs,
            till.Services.GetRequiredService<KitchenSlips>(), till.Services.GetRequiredService<SlipService>(), null);
        // A GUID in the name keeps repeated or parallel runs from sharing one slip file; the
        // finally block deletes it.
        var file = Path.Combine(Path.GetTempPath(), $"zv-station-{Guid.NewGuid():N}.txt");
        try
        {
            // A name taken by another station is refused, its own old one is not; the test slip goes to the typed printer.
            Assert.NotNull(StationPrinterSetup.NameProblem(await editor.GetAsync(), " кујна ", null));
            Assert.Null(StationPrinterSetup.NameProblem(await editor.GetAsync(), "Кујна", "Кујна"));
            await setup.TestAsync(this, station, file);
            Assert.Contains("Тест печатење", await File.ReadAllTextAsync(file));

            // Saved on the page, the printer is the station's: the round prints there, not on the till's.
            await setup.SaveAsync(this, [(station, " " + file + " ")], 8, 15, false);
            Assert.Equal(file, await setup.ConfiguredTextAsync(station));
            var bill = await till.Sales.OpenBillAsync(TillDb.Marko.Id, Guid.NewGuid(), "Маса 3");
            var order = new OrderController(till.Sales, till.Services, TillDb.Marko, bill);
            await order.AddAsync(TillDb.Product(301, "Пица", 450m), 1m);
            Assert.True((await order.ConfirmRoundAsync()).Success);
            Assert.Contains("Пица", await File.ReadAllTextAsync(file));
            // The till's own slip file never being created shows the round went only to the
            // station's printer.
            Assert.False(File.Exists(till.SlipFile));

            // Removed after asking, the station takes its printer setting with it.
            till.Dialogs.Answers.Enqueue(true);
            Assert.True(await setup.RemoveAsync(this, editor, station));
            Assert.True((await editor.GetAsync()).IsEmpty);
            // Once the setting is gone, ConfiguredTextAsync gives an empty string, not null.
            Assert.Equal(string.Empty, await setup.ConfiguredTextAsync(station));
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public Task AFreeTill_HasNoStations_AndTheStratusStandInKeepsItFree() => TillHost.RunAsync(async sp =>
    {
        var settings = sp.GetRequiredService<ISettingsStore>();
        // The base URL is the stub fixture's, with a key and allowHttp set beside it; IsConfigured
        // is asserted so the plan check below has settings to use.
        await settings.SetAsync(StratusOptions.BaseUrlKey, stub.Url);
        await settings.SetAsync(StratusOptions.ApiKeyKey, "galrero-test");
        await settings.SetAsync("network.allowHttp", "1");
        Assert.True(sp.GetRequiredService<StratusOptions>().IsConfigured);

        // The plan check runs first, so ResolveAsync sees its outcome.
        await sp.GetRequiredService<StratusPlanCheck>().RunAsync();

        // The stations page is not opened: the free edition's message is shown instead.
        Assert.Equal(StationSource.Local, await StationAvailability.ResolveAsync(sp));
    });
}
