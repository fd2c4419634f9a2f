/*
 * Drives the main window through a fixed series of screens and dialogs and saves a screenshot of
 * each, several of them also at 1024×768 through the local helper second. Before the floor
 * capture, the floor-view and table-creation settings are changed, and they are written back after
 * the top-bar captures. The top bar's test, training and trust state is forced for its captures
 * and then reset. Screens are opened in turn, typed into or sent keys, captured, then closed with
 * Escape and LeaveAsync. Dialog tasks kept in variables are awaited only after the Escape that
 * closes them.
 */
using Avalonia.Input;
using Avalonia.Layout;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;
using Microsoft.Extensions.DependencyInjection;

namespace ZalmeVex.Avalonia.Shots;

/// <summary>
/// Паритет 1 снимки: подот, TopBar во неколку состојби, туѓа сметка, непозната
/// шифра, Продавница, Сметки, Брза продажба, Дневен завршеток и број на слип.
/// Во тековната големина и во 1024×768.
/// </summary>
public sealed class Parity1Shots : IShotSequence
{
    public int Order => 96;

    public async Task RunAsync(MainWindow window, string folder)
    {
        ArgumentNullException.ThrowIfNull(window);
        // The size is read once, before any resize, so second always restores the window to the
        // size it had when the sequence started.
        var width = window.Width;
        var height = window.Height;
        // Adds a 1024×768 capture: it resizes, waits 700 ms for layout, saves under the name plus
        // "-1024" ("avalonia-parity1-counter" becomes "avalonia-parity1-counter-1024"), then
        // restores the original size and waits 400 ms. It only writes the 1024 file, so any
        // current-size shot has to be saved separately before calling it.
        async Task second(string name)
        {
            window.Width = 1024;
            window.Height = 768;
            await Task.Delay(700);
            window.SaveShot(folder, name + "-1024");
            window.Width = width;
            window.Height = height;
            await Task.Delay(400);
        }
        var services = window.Services;
        var layer = DialogLayer.Current;
        var settings = services.GetRequiredService<ISettingsStore>();
        var marko = new UserInfo(1, "marko", "Марко", false, false);
        var goran = new UserInfo(3, "goran", "Горан", true, true);

        // Под: мрежен приказ
        var view = await settings.GetAsync("floor.view");
        var newTables = await settings.GetAsync("tables.users_can_create");
        await settings.SetAsync("floor.view", "Grid");
        await settings.SetAsync("tables.users_can_create", "1");
        window.ShowHome(goran);
        await Task.Delay(1200);
        window.SaveShot(folder, "avalonia-parity1-floor-grid");
        await second("avalonia-parity1-floor-grid");

        // TopBar: без мрежа во тест режим, па во тренинг
        var bar = window.Bar;
        var clock = services.GetRequiredService<TrustedClock>();
        // The bar is put into a forced state for the offline capture: trust is reported as false
        // and test mode is on, and the tickets value 3 is passed straight to ShowStratus.
        bar.ShowStratus(bars: false, training: false, tickets: 3);
        bar.ShowRefresh(visible: true, done: false, when: null, offline: false);
        bar.Trusted = () => false;
        bar.Testing = true;
        await Task.Delay(1100);
        window.SaveShot(folder, "avalonia-parity1-topbar-offline-test");
        bar.Testing = false;
        bar.Training = true;
        bar.ShowStratus(bars: false, training: true, tickets: 0);
        bar.ShowRefresh(visible: true, done: false, when: clock.Now, offline: false);
        await Task.Delay(300);
        window.SaveShot(folder, "avalonia-parity1-topbar-training");
        await second("avalonia-parity1-topbar-training");
        // Puts the bar back: trust comes from the clock again, and the status and refresh
        // indicators return to their normal values.
        bar.Training = false;
        bar.Trusted = () => clock.IsTrusted;
        bar.ShowStratus(bars: true, training: false, tickets: 0);
        bar.ShowRefresh(visible: false, done: false, when: null, offline: false);

        // A missing view setting is written back as an empty string and a missing table-creation
        // setting as "0", so neither is stored as null after the run.
        await settings.SetAsync("floor.view", view ?? string.Empty);
        await settings.SetAsync("tables.users_can_create", newTables ?? "0");

        var documents = services.GetRequiredService<IDocumentStore>();
        // Only the first open document with a non-empty id is used; with none, the not-yours
        // capture is skipped entirely.
        var held = (await documents.GetOpenAsync()).FirstOrDefault(o => o.Id != Guid.Empty);
        Document? bill = null;
        if (held is not null)
            bill = await documents.GetAsync(held.Id);
        if (bill is not null)
        {
            // Сметка на друг конобар: „Ова не е твоја маса"
            var order = new OrderScreen(services, marko, bill);
            // Without a table name, the title falls back to "Маса".
            window.Show(order, bill.TableName ?? "Маса", marko.DisplayName);
            await Task.Delay(900);
            // F12 is sent to the order screen and whatever it opens is captured, then closed with
            // Escape on the dialog layer before the screen is left.
            order.OnKey(Key.F12, KeyModifiers.None);
            await Task.Delay(500);
            window.SaveShot(folder, "avalonia-parity1-order-not-yours");
            layer.OnKey(Key.Escape);
            await Task.Delay(200);
            await order.LeaveAsync();
        }

        // Брза продажба со внесена, но непозната шифра
        var sales = services.GetRequiredService<SalesService>();
        var quick = await sales.OpenQuickBillAsync(marko.Id);
        var keyboard = new OrderKeyboardScreen(services, marko, quick);
        window.Show(keyboard, "Брза продажба", marko.DisplayName);
        await Task.Delay(900);
        // TypeAsync is started but not awaited yet, so the shot can be taken while it is still
        // pending; it is awaited only after Escape has been sent to the dialog layer.
        var typing = keyboard.TypeAsync("99999", "1");
        await Task.Delay(500);
        window.SaveShot(folder, "avalonia-parity1-keyboard-not-found");
        layer.OnKey(Key.Escape);
        await typing;
        await keyboard.LeaveAsync();

        // Продавница со внесен баркод
        var counter = new RetailScreen(services, goran);
        window.Show(counter, "Продавница", goran.DisplayName);
        await Task.Delay(900);
        await counter.TypeAsync("38600000101");
        await Task.Delay(500);
        window.SaveShot(folder, "avalonia-parity1-counter");
        await second("avalonia-parity1-counter");

        // Сметки
        var tiles = new ReceiptsScreen(services, goran);
        window.Show(tiles, "Сметки", goran.DisplayName);
        await Task.Delay(900);
        window.SaveShot(folder, "avalonia-parity1-receipts");
        await second("avalonia-parity1-receipts");

        // Брза продажба со внесена шифра
        var quick2 = await sales.OpenQuickBillAsync(goran.Id);
        var board = new QuickSaleScreen(services, goran, quick2);
        window.Show(board, "Брза продажба", goran.DisplayName);
        await Task.Delay(900);
        await board.TypeAsync("101");
        await Task.Delay(300);
        // This screen gets only the 1024×768 capture; no current-size shot is saved for it.
        await second("avalonia-parity1-quick-sale");
        // Escape goes to the screen itself here rather than to the dialog layer.
        board.OnKey(Key.Escape, KeyModifiers.None);
        await Task.Delay(300);

        // Дневен завршеток и бројот на слипот
        window.ShowHome(marko);
        await Task.Delay(900);
        // The day-end dialog is built for the other user while the home screen shows the first
        // one; its task completes after the Escape below.
        var dayEnd = layer.ShowAsync<string>(new DayEndDialog(services, goran));
        await Task.Delay(1200);
        window.SaveShot(folder, "avalonia-parity1-day-end");
        await second("avalonia-parity1-day-end");
        layer.OnKey(Key.Escape);
        await dayEnd;

        var slip = new SlipNumberDialog();
        var asking = layer.ShowAsync<SlipNumberAnswer>(slip);
        await Task.Delay(400);
        // Return is pressed on the slip dialog first, so the capture shows its state after that
        // key rather than its first display.
        slip.OnKey(Key.Return, KeyModifiers.None);
        await Task.Delay(200);
        window.SaveShot(folder, "avalonia-parity1-slip-number");
        layer.OnKey(Key.Escape);
        await asking;
    }
}
