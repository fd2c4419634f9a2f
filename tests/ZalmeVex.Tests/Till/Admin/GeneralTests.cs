/*
 * Builds GeneralSettingsRules from the host's services and checks one save under two conditions.
 * Switching to the Retail vertical with a new business-day start is refused while a bill is open,
 * and accepted once that bill is cancelled. After the save, the stored TerminalSettings, the
 * registered BusinessDay and CashRounding instances, and a fresh LoadAsync all reflect the new
 * choice.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Licensing;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Till;

namespace ZalmeVex.Tests.Till.Admin;

[Collection(nameof(TillServicesTests))]
public sealed class GeneralTests
{
    [Fact]
    public Task TheGeneralPageSavesTheModeAndDay_ButNotOverOpenBills() => TillHost.RunAsync(async sp =>
    {
        var rules = new GeneralSettingsRules(sp.GetRequiredService<TerminalSettings>(), sp.GetRequiredService<IDbBridge>(),
            sp.GetRequiredService<IDocumentStore>(), sp.GetRequiredService<TrustedClock>(), sp.GetRequiredService<ClockSync>(),
            sp.GetService<BusinessDay>(), sp.GetRequiredService<ISettingsStore>(), sp.GetService<CashRounding>(), sp.GetService<EditionService>());
        var dialogs = new ScriptedDialogs();
        var choice = await rules.LoadAsync();
        // The with expression copies the loaded choice, changing only the vertical, the 06:00 day
        // start, the login room flag and whole-denar rounding.
        var retail = choice with { Vertical = "Retail", DayStart = new TimeOnly(6, 0), LoginRoom = true, CashWholeDenars = false };
        Assert.True(rules.Switches("Retail"));

        // The quick bill opened for user 1 is what makes the first save return a Bad result;
        // cancelling it with the same user lets the second save through.
        var bill = await sp.GetRequiredService<SalesService>().OpenQuickBillAsync(1);
        Assert.True((await rules.SaveAsync(this, dialogs, retail))!.Bad);
        await sp.GetRequiredService<SalesService>().CancelAsync(bill, 1);
        Assert.False((await rules.SaveAsync(this, dialogs, retail))!.Bad);

        var stored = await TerminalSettings.LoadAsync(sp.GetRequiredService<IDbBridge>());
        Assert.Equal(("Retail", new TimeOnly(6, 0)), (stored.Vertical, stored.BusinessDayStart));
        // Saving updates the live BusinessDay and CashRounding services too, not only the stored
        // settings.
        Assert.Equal(new TimeOnly(6, 0), sp.GetRequiredService<BusinessDay>().Start);
        Assert.False(sp.GetRequiredService<CashRounding>().WholeDenars);
        Assert.True((await rules.LoadAsync()).LoginRoom);
    });
}
