/*
 * Seeds a bill with two guests on a table from the first section, then walks a list of named
 * dialog openers. Each dialog is shot twice, first at the current window size and then at 1024 ×
 * 768. For each shot the dialog is opened, an optional key sequence is typed, the shot is saved,
 * and Escape is repeated until no dialog remains open. The saved size is restored after each pass.
 * Finally every active line is removed through an OrderController and the bill is left.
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
/// Дијалозите на нарачката — плаќање, број, количина, листа на производи,
/// модификатори, уште една тура, поделба и купувач — снимени во полна
/// големина и на 1024 × 768. Секој се затвора со Escape.
/// </summary>
public sealed class Parity1DialogShots : IShotSequence
{
    public int Order => 95;

    public async Task RunAsync(MainWindow window, string folder)
    {
        var services = window.Services;
        var marko = new UserInfo(1, "marko", "Марко", false, false);
        var sales = services.GetRequiredService<SalesService>();
        var products = services.GetRequiredService<IMasterDataStore>();
        var section = (await products.GetSectionsAsync()).First();

        // Сметка со два гости.
        var pool = await products.GetTablesAsync(section.Id);
        // Assumes the first section has at least nine tables.
        var table = pool[8];
        var bill = await sales.OpenBillAsync(
            marko.Id, table.Id, table.Name);
        await sales.SetGuestsAsync(bill, 2);
        foreach (var (code, quantity) in new[]
        {
            ("101", 2m), ("301", 2m), ("402", 1m),
        })
        {
            var product = await products.FindByCodeAsync(code);
            // A product code the store does not find is skipped without error.
            if (product is not null)
                await sales.AddProductAsync(
                    bill, product, Quantity.FromDecimal(quantity), marko.Id);
        }
        // Reloads the bill so dialogs built from it below see the added lines.
        bill = await sales.GetRequiredAsync(bill.Id);

        var espresso = await products.FindByCodeAsync("101");
        var pizza = await products.FindByCodeAsync("401");
        var all = await products.SearchProductsAsync(string.Empty, 4);

        // A fixed request is used rather than one derived from the seeded bill.
        var payment = new PaymentRequest(
            Total: 1234.50m,
            Heading: "Наплата — гостин 2",
            SalesBookReady: false,
            PreferredType: null,
            ChangeByCash: true);
        // Then is null where the dialog is shot untouched; when present it runs after the dialog
        // has had time to open.
        var questions = new (string Name, Func<Task> Open, Func<Task>? Then)[]
        {
            // payment dialog, an amount typed off the number keys
            ("payment", () => window.Dialogs.ShowAsync(
                new PaymentDialog(payment)), () => Keys(window,
                Key.D1, Key.D5, Key.D0, Key.D0, Key.OemComma, Key.D5)),
            // number dialog (discount), digits
            ("number", () => window.Dialogs.ShowAsync(
                new NumberDialog(
                    "Попуст % — Еспресо", 0m, -100m, 100m,
                    option: "На сите ставки на сметката")), () => Keys(
                window, Key.D1, Key.D5)),
            // quantity dialog, adding
            ("quantity-adding", () => espresso is null
                ? Task.CompletedTask
                : window.Dialogs.ShowAsync(
                    QuantityDialog.ForAdding(espresso, 2m)), null),
            // quantity dialog, setting
            ("quantity-setting", () => window.Dialogs.ShowAsync(
                QuantityDialog.ForSetting(
                    "101", "Еспресо", 80m, "ком", 2m)), null),
            // product list, full catalogue
            ("picker", () => window.Dialogs.ShowAsync(
                new ProductListDialog("ка", all)), null),
            // product list over the store
            ("products", () => window.Dialogs.ShowAsync(
                new ProductListDialog(products, "10")), null),
            // modifiers — one single-choice group, one multiple-choice group
            ("modifiers", () => pizza is null
                ? Task.CompletedTask
                : window.Dialogs.ShowAsync(new ModifierDialog(pizza,
                    new System.Collections.Generic.List<ModifierGroup>
                    {
                        new(1, "Големина", ModifierKind.Variant, 1, 1, 1,
                            new System.Collections.Generic.List<ModifierOption>
                            {
                                new(1, "Мала", new Money(-6000), null, 1),
                                new(2, "Средна", Money.Zero, null, 2),
                                new(3, "Фамилијарна", new Money(24000), null, 3),
                            }),
                        new(2, "Додатоци", ModifierKind.Extra, 0, 0, 2,
                            new System.Collections.Generic.List<ModifierOption>
                            {
                                new(11, "Сирење", new Money(3000), null, 1),
                                new(14, "Без лук", Money.Zero, null, 4),
                            }),
                    }, 1)), null),
            // another round, every line ticked
            ("another-round", () => window.Dialogs.ShowAsync(
                new AnotherRoundDialog(table.Name, [new RepeatRound(
                    1,
                    bill.OpenedAt,
                    new System.Collections.Generic.List<RepeatLine>(
                        bill.ActiveLines.Select(l => new RepeatLine(
                            l.Id, l.Name, l.Quantity, l.UnitPrice, true, false, true))))])), null),
            // split by lines
            ("split-lines", () => window.Dialogs.ShowAsync(
                new SplitLinesDialog(bill)), null),
            // split by guests
            ("split-guests", () => window.Dialogs.ShowAsync(
                new GuestSplitDialog(bill)), null),
            // customer dialog
            ("customer", () => window.Dialogs.ShowAsync(new CustomerDialog(
                services.GetRequiredService<ICustomerStore>(), marko)), null),
        };

        // Each name yields two files, for example "avalonia-parity1-dialog-payment" and
        // "avalonia-parity1-dialog-payment-1024".
        foreach (var (name, open, then) in questions)
            foreach (var small in new[] { false, true })
            {
                // The size is captured on every pass so the smaller pass can restore it
                // afterwards.
                var (width, height) = (
                    window.Width, window.Height);
                if (small)
                {
                    (window.Width, window.Height) = (1024, 768);
                    await Task.Delay(500);
                }

                // Not awaited here, because the dialog must stay open for the keys and the shot.
                var question = open();
                await Task.Delay(600);
                if (then is not null)
                {
                    await then();
                    await Task.Delay(200);
                }
                window.SaveShot(
                    folder, $"avalonia-parity1-dialog-{name}"
                    + (small ? "-1024" : string.Empty));
                // Escape is repeated until IsOpen is false, so the open task can complete before
                // it is awaited.
                while (window.Dialogs.IsOpen)
                {
                    window.Dialogs.OnKey(Key.Escape);
                    await Task.Delay(100);
                }
                await question;

                (window.Width, window.Height) = (width, height);
                await Task.Delay(300);
            }

        // The bill is emptied line by line and then left.
        var orders = new OrderController(
            sales, services, marko,
            await sales.GetRequiredAsync(bill.Id));
        // Takes a snapshot with ToList before removing, so removal does not change the sequence
        // being iterated.
        foreach (var line in orders.Document.ActiveLines.ToList())
            await orders.RemoveAsync(line.Id);
        // Leaves the bill only after it is empty.
        await orders.LeaveAsync();
    }

    /// <summary>
    /// Sends keys synchronously and returns a completed task, so it fits the Func&lt;Task&gt; slot
    /// in the dialog list.
    /// </summary>
    private static Task Keys(
        MainWindow window, params Key[] keys)
    {
        foreach (var key in keys)
            window.Dialogs.OnKey(key);
        return Task.CompletedTask;
    }
}
