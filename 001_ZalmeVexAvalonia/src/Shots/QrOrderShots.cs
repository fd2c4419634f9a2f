/*
 * Seeds two remote QR orders on tables of the first floor section. It then shoots the floor, the
 * order confirmation dialog in normal and edit mode, one product's menu details, and the end of
 * the service page. Dialog tasks are discarded here, and each dialog is closed with Enter after
 * its shot and given 300 ms. At the end both seeded orders are claimed into other statuses and the
 * floor signal is raised, so later sequences do not show them.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Admin;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ZalmeVex.Avalonia.Shots;

public sealed class QrOrderShots : IShotSequence
{
    public int Order => 210;

    public async Task RunAsync(MainWindow window, string folder)
    {
        ArgumentNullException.ThrowIfNull(window);
        var services = window.Services;
        var layer = DialogLayer.Current;
        var master = services.GetRequiredService<IMasterDataStore>();
        var orders = services.GetRequiredService<QrOrders>();
        var calls = services.GetRequiredService<TableCalls>();

        // First throws if the store returns no sections.
        var first = (await master.GetSectionsAsync()).First();
        var tables = await master.GetTablesAsync(first.Id);
        // Indexes 5 and 2 are clamped to the last table. With 4 tables, waiting is index 3 and
        // preparing index 2. With 3 tables, both are index 2, so both orders land on the same
        // table.
        var waiting = tables[Math.Min(5, tables.Count - 1)];
        var preparing = tables[Math.Min(2, tables.Count - 1)];
        // Timestamps come from the registered IClock, so the order times line up with the clock
        // the app uses.
        var now = services.GetRequiredService<IClock>().Now;

        // Each order's total equals the sum of its line sums: 18000 + 45000 + 13000 = 76000, and
        // 16000 for the single line. Order 9001 is "sent" one minute ago. Order 9002 is
        // "confirmed": created nine minutes ago and confirmed eight minutes ago.
        await orders.MergeAsync(
        [
            new RemoteQrOrder(9001, await calls.TokenForAsync(waiting.Id), waiting.Name,
                """[{"p":102,"name":"Макијато","q":2,"unit":9000,"o":[],"opts":"","n":"","sum":18000},{"p":401,"name":"Пица Маргарита","q":1,"unit":45000,"o":[],"opts":"","n":"без лук","sum":45000},{"p":202,"name":"Сок портокал","q":1,"unit":13000,"o":[],"opts":"","n":"","sum":13000}]""",
                76_000, "sent", now.AddMinutes(-1), null, "", ""),
            new RemoteQrOrder(9002, await calls.TokenForAsync(preparing.Id), preparing.Name,
                """[{"p":101,"name":"Еспресо","q":2,"unit":8000,"o":[],"opts":"","n":"","sum":16000}]""",
                16_000, "confirmed", now.AddMinutes(-9), now.AddMinutes(-8), "Марко", ""),
        ]);
        // The 1500 ms wait lets the floor take the merged orders in before it is shot.
        await Task.Delay(1500);
        window.SaveShot(folder, "avalonia-qr-floor");

        // Order 9001 is read back from the store, and the same instance feeds both the
        // confirmation dialog and the edit dialog.
        var order = await orders.Store.GetAsync(9001);
        // The confirmation dialog.
        var shot = new QrOrderDialog(order);
        layer.ShowAsync<QrOrderAnswer>(shot);
        await Task.Delay(600);
        window.SaveShot(folder, "avalonia-qr-confirm");
        layer.OnKey(global::Avalonia.Input.Key.Enter);
        await Task.Delay(300);

        // Edit mode.
        var edit = new QrOrderDialog(order);
        layer.ShowAsync<QrOrderAnswer>(edit);
        await Task.Delay(300);
        // StartEditing runs only after the dialog has been shown for 300 ms, so the shot shows the
        // dialog switched into edit mode.
        edit.StartEditing();
        await Task.Delay(400);
        window.SaveShot(folder, "avalonia-qr-confirm-edit");
        layer.OnKey(global::Avalonia.Input.Key.Enter);
        await Task.Delay(300);

        // Menu details of one product, allergens included.
        var user = new UserInfo(3, "goran", "Горан", true, true);
        var context = new AdminContext(services, user, services.GetRequiredService<ITillDialogs>());
        var menu = services.GetRequiredService<IProductMenuStore>();
        // Menu details for product 401, the same product id as the second line of order 9001, are
        // stored before the dialog opens.
        await menu.SetAsync(new ProductMenuInfo(401, 65, "домат, моцарела, босилек"));
        layer.ShowAsync<string>(new ProductMenuDialog(menu, context.Dialogs, 401, "Пица Маргарита"));
        await Task.Delay(700);
        window.SaveShot(folder, "avalonia-qr-allergens");
        layer.OnKey(global::Avalonia.Input.Key.Enter);
        await Task.Delay(300);

        // The service page, scrolled to the end.
        var service = new ServicePage(context);
        layer.ShowAsync<string>(service);
        await Task.Delay(1200);
        // Scrolling waits 1200 ms after the page is shown, then 400 ms more before the shot.
        service.ScrollToEnd();
        await Task.Delay(400);
        window.SaveShot(folder, "avalonia-qr-settings");
        layer.OnKey(global::Avalonia.Input.Key.Enter);
        await Task.Delay(300);

        // Leave the floor free of fixture waiters for every later shot.
        await orders.Store.ClaimAsync(9001, "sent", "rejected", "Марко", "—", null, now, false);
        await orders.Store.ClaimAsync(9002, "confirmed", "done", "Марко", "", null, now, false);
        // GetService returns null when no FloorSignal is registered, and then the raise is
        // skipped.
        window.Services.GetService<FloorSignal>()?.Raise();
        await Task.Delay(500);
    }
}
