/*
 * Drives the service-money, device-clock and periodic-report pages against FiscalPrinterStub over
 * loopback TCP. The device is built by FiscalDeviceFactory from settings saved in a test database.
 * Each step fires a page button and reads the page's status line, and the stub's journal is
 * checked for the printed report at the end.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Admin;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Ports;
using ZalmeVex.Devices.Fiscal;
using ZalmeVex.Stubs.FiscalPrinter;
using ZalmeVex.Tests.CoreServices;
using ZalmeVex.Tests.Till.Admin;
using ZalmeVex.Till;

namespace ZalmeVex.Tests.Program.Admin;

/// <summary>The fiscal device's pages under „Денес“, against the fiscal printer stand-in on loopback.</summary>
public sealed class FiscalPagesTests
{
    /// <summary>
    /// The button is matched by the start of its label using ordinal comparison, so labels with
    /// extra text after the word still match.
    /// </summary>
    private static Tap Button(Control page, string label) => page.GetLogicalDescendants().OfType<Tap>().First(t => t.Label.StartsWith(label, StringComparison.Ordinal));

    private static async Task<string> StateAfterAsync(Control page, string label)
    {
        // The status line is taken to be the last TextBlock with MinHeight 22. Clearing it before
        // the press means the wait sees the new message and not the previous one.
        var state = page.GetLogicalDescendants().OfType<TextBlock>().Last(t => t.MinHeight == 22);
        state.Text = null;
        Button(page, label).Fire();
        // The result is empty if no message arrives within about two seconds.
        await AdminPagesTests.UntilAsync(() => !string.IsNullOrEmpty(state.Text));
        return state.Text ?? string.Empty;
    }

    [AvaloniaFact]
    public async Task ServiceMoneyClockAndPeriodicReports_GoToTheFiscalPrinter()
    {
        var journal = Path.Combine(Path.GetTempPath(), $"zv-fiscal-pages-{Guid.NewGuid():N}.txt");
        await using var printer = new FiscalPrinterStub(journal, "PF550");
        // The stub must be listening before the factory connects to its port.
        printer.Start();
        await using var db = await ServiceDb.CreateAsync();
        var settings = new ZalmeVex.Data.Stores.SqliteSettingsStore(db.Bridge);
        await settings.SetAsync(FiscalDeviceFactory.KindKey, "tcp");
        await settings.SetAsync(FiscalDeviceFactory.PortKey, $"127.0.0.1:{printer.Port}");
        // Kind, port and model are read by the factory; the model matches the one the stub was
        // started as.
        await settings.SetAsync(FiscalDeviceFactory.ModelKey, "PF550");
        var device = await FiscalDeviceFactory.CreateAsync(settings);
        // The device is disposed through IAsyncDisposable at the end of the test.
        await using var closing = (IAsyncDisposable)device;
        // The pages get the device and FiscalCashService from these services.
        var services = new ServiceCollection().AddSingleton(device).AddSingleton(new FiscalCashService(device))
            .AddSingleton<IClock>(new TestClock()).BuildServiceProvider();
        var context = new AdminContext(services, new UserInfo(1, "admin", "Админ", true, true), new ScriptedDialogs());
        var layer = AdminPagesTests.ShowLayer();

        var money = new ServiceMoneyPage(context);
        _ = layer.ShowAsync(money);
        money.GetLogicalDescendants().OfType<TextBox>().First().Text = "100";
        Assert.StartsWith("Внесени 100,00", await StateAfterAsync(money, "Внеси"));
        // The page's running total updates after the entry, so the test waits for it before
        // asserting.
        await AdminPagesTests.UntilAsync(() => money.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text?.Contains("Внесено: 100,00") == true));
        Assert.Contains(money.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text?.Contains("Внесено: 100,00") == true);
        money.GetLogicalDescendants().OfType<TextBox>().First().Text = "0";
        // An amount of zero is refused with a message, and the device is not involved.
        Assert.Equal("Внесете износ поголем од нула.", await StateAfterAsync(money, "Внеси"));

        var clock = new FiscalClockPage(context);
        _ = layer.ShowAsync(clock);
        // The page reads the device's clock as it opens, and the buttons wait for it.
        await AdminPagesTests.UntilAsync(() => clock.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text?.Contains(':') == true) && Button(clock, "Постави").Enabled);
        Assert.Equal("Часот на апаратот е поставен.", await StateAfterAsync(clock, "Постави"));

        var byDate = new PeriodicByDatePage(context);
        _ = layer.ShowAsync(byDate);
        Assert.Equal("Извештајот е испечатен на фискалниот апарат.", await StateAfterAsync(byDate, "Печати"));
        var byNumber = new PeriodicByNumberPage(context);
        _ = layer.ShowAsync(byNumber);
        // The first number is set to 5; the status is expected to begin with a message about the
        // first number.
        byNumber.GetLogicalDescendants().OfType<NumericUpDown>().First().Value = 5;
        Assert.StartsWith("Првиот број", await StateAfterAsync(byNumber, "Печати"));

        // The stub's journal shows the periodic report really reached the device.
        Assert.Contains("ПЕРИОДИЧЕН ИЗВЕШТАЈ", await File.ReadAllTextAsync(journal));
    }
}
