/*
 * Walks a till through its first screens under TillHost: the setup wizard's device and
 * order-screen pages, a second till whose master cannot be reached, and the Stratus page connected
 * to the local Stratus stub. WizardAtAsync opens the wizard in a layer and presses Next until the
 * wanted combo box is shown; each test then works that box and the Next button. The Stratus test
 * starts its own stub and fills the page's text boxes by their order in the logical tree.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ZalmeVex.Avalonia;
using ZalmeVex.Avalonia.Admin;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Data;
using ZalmeVex.Tests.Program.Admin;
using ZalmeVex.Tests.Stratus;
using ZalmeVex.Tests.Till;
using ZalmeVex.Tests.Till.Admin;
using ZalmeVex.Till;
using ZalmeVex.Web.Till;

namespace ZalmeVex.Tests.Program;

/// <summary>The screens a till started as the README says goes through first: the setup wizard and the Stratus page.</summary>
[Collection(nameof(TillServicesTests))]
public sealed class StartPathTests
{
    /// <summary>Opens the first-run wizard and steps on until the combo box that <paramref name="wanted"/> picks is shown.</summary>
    private static async Task<(Tap Next, ComboBox Box)> WizardAtAsync(IServiceProvider services, Func<ComboBox, bool> wanted)
    {
        var layer = AdminPagesTests.ShowLayer();
        // The wizard's task is discarded because it stays open for the whole test; only the visual
        // tree it shows is used.
        _ = SetupWizardDialog.EnsureSetUpAsync(services);
        await AdminPagesTests.UntilAsync(() => layer.IsOpen);
        var wizard = layer.GetLogicalDescendants().OfType<SetupWizardDialog>().Single();
        var next = wizard.GetLogicalDescendants().OfType<Tap>().Single(t => t.Label == "Следно");
        // Searched anew on every call, since each press of Next replaces the wizard's page
        // content.
        ComboBox? Box() => wizard.GetLogicalDescendants().OfType<ComboBox>().SingleOrDefault(wanted);
        // Presses Next at most three times and stops as soon as the wanted box appears, so a box
        // on the first page needs no press at all.
        for (var page = 0; page < 3 && Box() is null; page++)
        {
            next.Fire();
            await AdminPagesTests.UntilAsync(() => Box() is not null);
        }
        return (next, Box()!);
    }

    [AvaloniaFact]
    public Task Wizard_LetsANewTillGoOnWithoutAFiscalDevice() => TillHost.RunAsync(async services =>
    {
        // Picks the device box by its three items and its third label. Next stays disabled until a
        // choice is made, and choosing index 2 enables it.
        var (next, kind) = await WizardAtAsync(services, c => c.ItemCount == 3 && c.Items[2] is "Без фискален апарат");
        Assert.False(next.Enabled);

        kind.SelectedIndex = 2;
        Assert.True(next.Enabled);
    });

    [AvaloniaFact]
    public Task SecondTill_WhoseMasterIsDown_OpensItsWindowToWaitForIt() => TillHost.RunAsync(_ =>
    {
        // Points the second till at port 1 on loopback, where the test expects no master to
        // answer.
        var options = new TillOptions(new ClientConfig { MasterUrl = "https://127.0.0.1:1/", Token = "token" }, false, true);
        using var second = Host.CreateDefaultBuilder().ConfigureServices(services =>
        {
            TillServices.AddTill(services, options);
            RemoteSupportServices.AddRemoteSupport(services, options);
        }).Build();
        // Building a MainWindow changes MainWindow.Current, so the current value is saved and put
        // back by reflection once the window has been closed.
        var current = MainWindow.Current;
        new MainWindow(second.Services).Close();
        // The pages' dialogs take their width from the shown window.
        typeof(MainWindow).GetProperty(nameof(MainWindow.Current))!.SetValue(null, current);
        return Task.CompletedTask;
    });

    [AvaloniaFact]
    public Task Wizard_SavesTheOrderScreenThatIsChosen() => TillHost.RunAsync(async services =>
    {
        // Picks the order-screen box by its two items, the second labelled "Тастатура"; choosing
        // it and pressing Next stores "Keyboard".
        var (next, screen) = await WizardAtAsync(services, c => c.ItemCount == 2 && c.Items[1] is "Тастатура");

        screen.SelectedIndex = 1;
        next.Fire();
        var terminal = services.GetRequiredService<TerminalSettings>();
        // The save runs asynchronously after Next, so the test polls TerminalSettings until the
        // value appears.
        await AdminPagesTests.UntilAsync(() => terminal.DefaultScreenMode == "Keyboard");
        Assert.Equal("Keyboard", terminal.DefaultScreenMode);
    });

    [AvaloniaFact]
    public async Task StratusPage_ConnectsToTheStandInAndWritesItsLogOnThePage()
    {
        // The stub is started by hand here, because this class does not take it as a class
        // fixture.
        await using var stub = new StratusStubFixture();
        await stub.InitializeAsync();
        await TillHost.RunAsync(async services =>
        {
            var page = new StratusPage(services, new ScriptedDialogs());
            _ = AdminPagesTests.ShowLayer().ShowAsync(page);
            // Relies on tree order: the first box takes the URL, the second the key and the last
            // one holds the page's log.
            var boxes = page.GetLogicalDescendants().OfType<TextBox>().ToList();
            boxes[0].Text = stub.Url;
            boxes[1].Text = "galrero-test";
            page.GetLogicalDescendants().OfType<CheckBox>().Single().IsChecked = true;
            page.GetLogicalDescendants().OfType<Tap>().Single(t => t.Label == "Зачувај и активирај").Fire();

            var log = boxes[^1];
            // Waits for "Испратено" in the log, then expects "Поврзано" to have been written there
            // as well.
            await AdminPagesTests.UntilAsync(() => log.Text?.Contains("Испратено") == true);
            Assert.Contains("Поврзано", log.Text);
        });
    }
}
