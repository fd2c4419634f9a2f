/*
 * Three tests over a SqliteSettingsStore on a fresh ServiceDb. The first checks the local invoice
 * header's validation, and that InvoiceHeader.InUseAsync returns it while nothing else is stored.
 * The second checks that service page values are refused with a bad review address and otherwise
 * round-trip through the store. The third checks that guest screen setup picks the second monitor,
 * refuses enabling without a display, and keeps the chosen display and slide time.
 */
using ZalmeVex.Core.Application;
using ZalmeVex.Data.Stores;
using ZalmeVex.Tests.CoreServices;
using ZalmeVex.Till;

namespace ZalmeVex.Tests.Till.Admin;

public sealed class SettingsTests
{
    [Fact]
    public async Task TheTillsOwnInvoiceHeaderIsCheckedAndUsedUntilStratusSendsOne()
    {
        await using var db = await ServiceDb.CreateAsync();
        var settings = new SqliteSettingsStore(db.Bridge);
        // The refused number has a space and 12 digits after MK, against 13 digits with no space
        // in the accepted one; the fourth argument must be digits, so the word in the next call
        // fails.
        Assert.NotNull(LocalInvoiceHeader.Problem("Фирма", "MK 403000000000", "", "15"));
        Assert.NotNull(LocalInvoiceHeader.Problem("Фирма", "MK4030000000001", "", "дваесет"));
        Assert.Null(LocalInvoiceHeader.Problem("Фирма", "MK4030000000001", "", "15"));
        // CustomerRules.Edb turns the spaced MK number into the form that reads back as the 13
        // digits alone.
        await LocalInvoiceHeader.SaveAsync(settings, new InvoiceHeader
        {
            CompanyName = "Фирма", CompanyEdb = CustomerRules.Edb("MK 4030000000001"), HeaderText = LocalInvoiceHeader.Draft("Фирма", "4030000000001"),
        });
        // With only the local header stored, InUseAsync returns it.
        Assert.Equal("4030000000001", (await InvoiceHeader.InUseAsync(settings))?.CompanyEdb);
        Assert.Equal("Фирма", (await LocalInvoiceHeader.ReadAsync(settings))?.CompanyName);
    }

    [Fact]
    public async Task TheServicePageKeepsWhatTheFloorAndBillRead_AndRefusesABadReviewAddress()
    {
        await using var db = await ServiceDb.CreateAsync();
        var settings = new SqliteSettingsStore(db.Bridge);
        var dialogs = new ScriptedDialogs();
        var values = (await ServiceSettingsValues.LoadAsync(settings)) with { WifiName = "Кафе", WaitMinutes = 35, ShowHeat = false };
        // A javascript: review address makes SaveAsync return false; the same values with the
        // default address save.
        Assert.False(await (values with { ReviewUrl = "javascript:x" }).SaveAsync(settings, dialogs, this));
        Assert.True(await values.SaveAsync(settings, dialogs, this));
        // WaitMinutes is stored as the text 35, and ShowHeat false reads back false even with a
        // default of true.
        Assert.Equal("35", await settings.GetAsync(ZalmeVex.Core.Ports.ServiceSettingKeys.BillWaitMinutes));
        Assert.False(await settings.GetBoolAsync(ZalmeVex.Core.Ports.ServiceSettingKeys.FloorShowHeat, true));
        // Loading again yields an equal record, so every field round-trips.
        Assert.Equal(values, await ServiceSettingsValues.LoadAsync(settings));
    }

    [Fact]
    public async Task TheGuestScreenTakesTheSecondMonitor_AndItsSettingsAreKeptForIt()
    {
        await using var db = await ServiceDb.CreateAsync();
        var settings = new SqliteSettingsStore(db.Bridge);
        var setup = new GuestScreenSetup(settings, new ScriptedDialogs());
        // With no saved display, Monitors selects index 1, the second name, HDMI-1.
        var (monitors, selected) = GuestScreenSetup.Monitors(["DP-1", "HDMI-1"], null);
        Assert.Equal("HDMI-1", monitors[selected].DeviceName);
        var values = await setup.LoadAsync() with { Enabled = true };
        // Enabling without a display returns a Bad result; with a display and slide seconds the
        // save returns null.
        Assert.True((await setup.SaveAsync(values))?.Bad);
        Assert.Null(await setup.SaveAsync(values with { Display = "HDMI-1", SlideSeconds = "12" }));
        Assert.Equal("12", await settings.GetAsync(ZalmeVex.Core.Ports.GuestScreenKeys.SlideSeconds));
        // Once HDMI-1 is saved, Monitors selects it by name at index 1.
        Assert.Equal(1, GuestScreenSetup.Monitors(["DP-1", "HDMI-1"], (await setup.LoadAsync()).Display).Selected);
    }
}
