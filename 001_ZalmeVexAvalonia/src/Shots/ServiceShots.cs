/*
 * Drives the open main window through a scripted tour of the service screens (floor, closed and
 * open bills, takings, cash count, cash settlement, floor heating, receipts) and saves a
 * screenshot at each stop. Each dialog is opened through the shared dialog layer without awaiting
 * it, given a fixed delay to render, captured, then closed with Escape; only after that is its
 * task awaited, so no two steps' dialogs overlap. Some steps change shared state: the cash-count
 * setting is turned on and back off, and parked receipts are created before the receipts screen.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Shots;

/// <summary>
/// Слики од сервисните процеси — под, дијалози за сметки, каса и затворање смена.
/// </summary>
public sealed class ServiceShots : IShotSequence
{
    public int Order => 30;

    public async Task RunAsync(MainWindow window, string folder)
    {
        ArgumentNullException.ThrowIfNull(window);
        var services = window.Services;
        // The null-forgiving operator assumes a dialog layer already exists; if it is null, the
        // first ShowAsync call throws.
        var layer = DialogLayer.Current!;
        var dialogs = services.GetRequiredService<ITillDialogs>();
        var marko = new UserInfo(1, "marko", "Марко", false, false);
        var goran = new UserInfo(3, "goran", "Горан", true, true);

        // под во тековната големина на прозорецот
        window.SaveShot(folder, "avalonia-service-floor");
        // под на 1024×768, потоа враќање на претходната големина
        var prevW = window.Width;
        var prevH = window.Height;
        // The window is resized only for this shot and restored afterwards, so the later shots
        // keep the window's original size.
        window.Width = 1024;
        window.Height = 768;
        window.ShowHome(goran);
        await Task.Delay(1200);
        window.SaveShot(folder, "avalonia-service-floor-1024");
        window.Width = prevW;
        window.Height = prevH;

        // затворени сметки → сторнирај (прашање во слојот)
        window.ShowHome(marko);
        await Task.Delay(900);
        var closed = new ClosedBillsDialog(services, marko);
        // The task is kept rather than awaited here, because it completes only when the dialog
        // closes, and that happens at the Escape further down.
        var closing = layer.ShowAsync<string>(closed);
        await Task.Delay(700);
        closed.OnKey(Key.Down, KeyModifiers.None);
        await Task.Delay(200);
        window.SaveShot(folder, "avalonia-service-closed-bills");
        // Сторнирај сметка: прашање, па откажи
        var nodes = window.GetVisualDescendants().OfType<Tap>();
        var tap = nodes.FirstOrDefault(t => t.Label == "Сторнирај сметка");
        // The void question is captured only when the button is found and enabled. The first
        // Escape closes the question and the one after the block closes the closed-bills dialog.
        if (tap is not null && tap.Enabled)
        {
            tap.Fire();
            await Task.Delay(400);
            window.SaveShot(folder, "avalonia-service-void-question");
            layer.OnKey(Key.Escape);
            await Task.Delay(200);
        }
        layer.OnKey(Key.Escape);
        await closing;

        // отворени сметки: табела и избор за спојување
        var open = new OpenBillsDialog(services, marko);
        var opening = layer.ShowAsync<OpenDocumentInfo>(open);
        await Task.Delay(700);
        open.OnKey(Key.Down, KeyModifiers.None);
        await Task.Delay(200);
        window.SaveShot(folder, "avalonia-service-open-bills");
        var actions = new OpenBillActions(services, dialogs, marko);
        var bills = await actions.LoadAsync();
        // The merge picker lists targets for the first bill, so it is shown only when at least two
        // open bills exist. Otherwise this shot is skipped.
        if (bills.Count > 1)
        {
            var picking = layer.ShowAsync<OpenDocumentInfo>(new OpenBillPickerDialog(
                OpenBillActions.MergeCaption(bills[0]),
                actions.MergeTargets(bills[0]), actions.Waiters));
            await Task.Delay(500);
            window.SaveShot(folder, "avalonia-service-merge-picker");
            layer.OnKey(Key.Escape);
            await picking;
        }
        layer.OnKey(Key.Escape);
        await opening;

        // состојба на каса
        var takings = await ShiftClosing.TakingsAsync(services, marko);
        var showing = layer.ShowAsync<string>(new TakingsDialog(takings));
        await Task.Delay(500);
        window.SaveShot(folder, "avalonia-service-takings");
        layer.OnKey(Key.Escape);
        await showing;

        // броење на готовина (shift.cash_count=1): бројач по апоен
        var settings = services.GetRequiredService<ISettingsStore>();
        await settings.SetAsync("shift.cash_count", "1");
        CashCountDialog? count = null;
        // The callback stores the dialog it creates in count so the lines below can fill it in. If
        // the dialog has not appeared within 700 ms, count is still null and the null-conditional
        // calls do nothing.
        var leaving = ShiftClosing.RunAsync(window, services, dialogs, marko, caption =>
        {
            return layer.ShowAsync<CashCountAnswer>(count = new CashCountDialog(caption));
        });
        await Task.Delay(700);
        count?.SetCount(1000, 2);
        count?.SetCount(500, 1);
        count?.SetCount(100, 3);
        await Task.Delay(200);
        window.SaveShot(folder, "avalonia-service-cash-count");
        layer.OnKey(Key.Escape);
        await leaving;
        // Setting the value back to "0" keeps the cash-count step from affecting later runs that
        // read this setting.
        await settings.SetAsync("shift.cash_count", "0");

        // предавање на готовина: износ 500 во првото активно поле
        var settlement = new CashSettlementPage(services, goran);
        var settling = layer.ShowAsync<string>(settlement);
        await Task.Delay(700);
        settlement.OnKey(Key.Down, KeyModifiers.None);
        await Task.Delay(500);
        // The amount goes into the first enabled, visible text box anywhere in the window. If
        // there is none, the shot is taken without an amount.
        var box = window.GetVisualDescendants().OfType<TextBox>()
            .FirstOrDefault(b => b.IsEnabled && b.IsEffectivelyVisible);
        if (box != null) box.Text = "500";
        await Task.Delay(200);
        window.SaveShot(folder, "avalonia-service-settlement");
        layer.OnKey(Key.Escape);
        await settling;
        window.ShowHome(goran);

        // копче за греење на подот
        await Task.Delay(1200);
        var heat = window.GetVisualDescendants().OfType<Tap>()
            .FirstOrDefault(t => t.Label == FloorHeat.ButtonText(0));
        if (heat is not null)
        {
            heat.Fire();
            await Task.Delay(900);
            window.SaveShot(folder, "avalonia-service-heat");
        }
        var parked = services.GetRequiredService<ParkedReceipts>();
        var sales = services.GetRequiredService<SalesService>();
        var catalog = services.GetRequiredService<IMasterDataStore>();
        // Each code gets its own parked receipt for marko. A code that is not found in the catalog
        // leaves that receipt empty.
        foreach (var code in new[] { "101", "402" })
        {
            var receipt = await parked.OpenAsync(marko.Id);
            var product = await catalog.FindByCodeAsync(code);
            if (product != null) await sales.AddProductAsync(receipt, product, Quantity.One, marko.Id);
        }
        var (control, title) = await RetailHome.CreateAsync(services, marko, () => { });
        // If the retail home screen is not the receipts screen, one is built directly so the shot
        // always shows receipts.
        if (control is not ReceiptsScreen) { control = new ReceiptsScreen(services, marko); title = "Сметки"; }
        window.Show(control, title, marko.DisplayName);
        await Task.Delay(900);
        window.SaveShot(folder, "avalonia-service-receipts");
        window.ShowHome(marko);
        await Task.Delay(500);
    }
}
