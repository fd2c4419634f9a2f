/*
 * Drives the running window through a scripted order flow and saves screenshots at each stage. A
 * table bill with three guests and up to three products is opened and its round confirmed, then
 * shown on the keyboard layout. A quick sale with a storno follows, then the touch layout and the
 * quick-sale board with two products flagged sold out, and finally the guest split dialog. Fixed
 * delays after each action give the UI time to render before SaveShot runs. Several dialog-driven
 * steps start a task, feed keys into window.Dialogs, and only then await it.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;
using Avalonia;
using Avalonia.Input;

namespace ZalmeVex.Avalonia.Shots;

/// <summary>
/// Нарачката: распоредот со тастатура, попустот на сметката, брзата
/// продажба и сторното, распоредот на допир со распродадени производи
/// и поделбата по гости.
/// </summary>
public sealed class OrderShots : IShotSequence
{
    public int Order => 20;

    public async Task RunAsync(MainWindow window, string folder)
    {
        var services = window.Services;
        var marko = new UserInfo(1, "marko", "Марко", false, false);
        var sales = services.GetRequiredService<SalesService>();
        var products = services.GetRequiredService<IMasterDataStore>();
        var section = (await products.GetSectionsAsync()).First();

        var pool = await products.GetTablesAsync(section.Id);
        // Assumes the first section has at least seven tables, because the eighth is never needed
        // but index 6 is.
        var table = pool[6];
        var bill = await sales.OpenBillAsync(marko.Id, table.Id, table.Name);
        await sales.SetGuestsAsync(bill, 3);
        foreach (var (code, quantity) in new[]
        {
            ("101", 2m), ("301", 2m), ("401", 1m),
        })
        {
            // A code the store does not find is skipped, so the bill may hold fewer than three
            // lines.
            var product = await products.FindByCodeAsync(code);
            if (product is not null)
                await sales.AddProductAsync(
                    bill, product, Quantity.FromDecimal(quantity), marko.Id);
        }
        // Confirms the seeded lines as a round, so that only what is typed on the keyboard screen
        // stays unconfirmed.
        await new OrderController(sales, services, marko, bill).ConfirmRoundAsync();

        // ===== Распоредот со тастатура =====
        var keyboard = new OrderKeyboardScreen(services, marko, bill);
        window.Show(keyboard, table.Name, marko.DisplayName);
        await Task.Delay(900);

        // Not awaited yet, because typing opens a dialog that waits for the Enter sent below;
        // awaiting first would never finish. Here code "203" with quantity "2" is entered.
        var typing = keyboard.TypeAsync("203", "2");
        await Task.Delay(500);
        window.Dialogs.OnKey(Key.Enter);
        await typing;
        // The search text "ск" is left in place so it appears in both keyboard shots.
        await keyboard.SearchForAsync("ск");
        await Task.Delay(400);
        window.SaveShot(folder, "avalonia-order-keyboard");
        // Takes a second shot of the same state at 1024 × 768.
        await AtSmallestAsync(window, () =>
            window.SaveShot(folder, "avalonia-order-keyboard-1024"));

        // Попуст на сметката — Shift+F3.
        keyboard.OnKey(Key.F3, KeyModifiers.Shift);
        await Task.Delay(500);
        window.SaveShot(folder, "avalonia-order-keyboard-bill-discount");
        // Escape closes the discount dialog first, and the second Escape then leaves the keyboard
        // screen.
        window.Dialogs.OnKey(Key.Escape);
        await Task.Delay(200);
        keyboard.OnKey(Key.Escape);
        await Task.Delay(400);
        // Leaving with unsent lines asks first; the question is dismissed so the quick sale starts clear.
        while (window.Dialogs.IsOpen) { window.Dialogs.OnKey(Key.Escape); await Task.Delay(200); }

        // ===== Брзата продажба =====
        var quick = await sales.OpenQuickBillAsync(marko.Id);
        var quickKeyboard = new OrderKeyboardScreen(services, marko, quick);
        window.Show(quickKeyboard, "Брза продажба", marko.DisplayName);
        await Task.Delay(900);
        // Follows the same start, Enter, await order as the table bill, with product "402" and
        // quantity "1".
        var quickTyping = quickKeyboard.TypeAsync("402", "1");
        await Task.Delay(500);
        window.Dialogs.OnKey(Key.Enter);
        await quickTyping;
        await Task.Delay(300);
        window.SaveShot(folder, "avalonia-order-keyboard-quick");

        // Сторно на брзата сметка — F7.
        quickKeyboard.OnKey(Key.F7);
        await Task.Delay(500);
        // Four nine keys and Enter go to the dialog F7 opened, and the shot is taken after it has
        // handled them.
        foreach (var key in new[] { Key.D9, Key.D9, Key.D9, Key.D9, Key.Enter })
            window.Dialogs.OnKey(key);
        await Task.Delay(600);
        window.SaveShot(folder, "avalonia-order-keyboard-storno");
        // F7 is pressed again, then any dialog left open is dismissed before the screen is left
        // with Escape.
        quickKeyboard.OnKey(Key.F7);
        await Task.Delay(500);
        while (window.Dialogs.IsOpen) { window.Dialogs.OnKey(Key.Escape); await Task.Delay(200); }
        quickKeyboard.OnKey(Key.Escape);
        await Task.Delay(400);

        // ===== Распоредот на допир — распродадени производи =====
        var soldOut = services.GetRequiredService<SoldOut>();
        // Records only the ids actually flagged, so the reset below touches exactly those
        // products.
        var off = new List<long>();
        foreach (var code in new[] { "101", "103" })
        {
            var product = await products.FindByCodeAsync(code);
            if (product is not null)
            {
                await soldOut.SetAsync(product.Id, true, 3);
                off.Add(product.Id);
            }
        }
        var touch = new OrderScreen(
            services, marko, await sales.GetRequiredAsync(bill.Id));
        window.Show(touch, table.Name, marko.DisplayName);
        await Task.Delay(1000);
        window.SaveShot(folder, "avalonia-order-touch-sold-out");

        await AtSmallestAsync(window, () =>
            window.SaveShot(folder, "avalonia-order-touch-1024"));

        touch.OnKey(Key.Escape);
        await Task.Delay(400);

        // A fresh quick bill is opened just for the board shot, separate from the one used for the
        // storno.
        var quickForSign = await sales.OpenQuickBillAsync(marko.Id);
        var board = new QuickSaleScreen(services, marko, quickForSign);
        window.Show(board, "Брза продажба", marko.DisplayName);
        await Task.Delay(900);
        window.SaveShot(folder, "avalonia-order-quick-sale-sold-out");
        board.OnKey(Key.Escape);
        await Task.Delay(400);

        // Clears the sold-out flags set above so the products are no longer marked after this
        // sequence.
        foreach (var product in off)
            await soldOut.SetAsync(product, false, 3);

        // ===== Поделба по гости =====
        bill = await sales.GetRequiredAsync(bill.Id);
        var split = new GuestSplitDialog(bill);
        // Kept as a task while the dialog is driven directly, and awaited only after Escape closes
        // it.
        var asking = window.Dialogs.ShowAsync(split);
        await Task.Delay(400);
        var lines = split.Lines;
        // The first line goes to guest 0, and the second line to guests 1 and 2, which matches the
        // three guests set earlier. This needs at least two lines on the bill.
        split.Drop(lines[0].Id, -1, 0);
        split.Drop(lines[1].Id, -1, 1);
        split.Drop(lines[1].Id, -1, 2);
        await Task.Delay(300);
        window.SaveShot(folder, "avalonia-order-split-guests-dropped");
        window.Dialogs.OnKey(Key.Escape);
        await asking;
    }

    /// <summary>Прозорецот се сведува на 1024 × 768 за снимката, а потоа
    /// се враќа на својата големина.</summary>
    private static async Task AtSmallestAsync(MainWindow window, Action save)
    {
        // Saves the current size so it can be restored after the shot. The first delay lets the
        // layout settle at 1024 × 768, and the last one lets it settle back.
        var (width, height) = (window.Width, window.Height);
        (window.Width, window.Height) = (1024, 768);
        await Task.Delay(600);
        save();
        (window.Width, window.Height) = (width, height);
        await Task.Delay(400);
    }
}
