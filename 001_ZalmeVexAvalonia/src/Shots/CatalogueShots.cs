/*
 * Takes the catalogue screenshots for the admin pages. It first seeds demo modifiers, a combo, a
 * price rule and a quick board, but only into stores that are empty, and records what it added in
 * an Added value. It then opens pages and dialogs through the shared DialogLayer.Current, waits
 * fixed delays, and saves the window after each. Every dialog is closed with Escape before the
 * next unrelated one opens. In a finally block it reverses the recorded additions and cancels any
 * open stock take.
 */
using Avalonia;
using Avalonia.Input;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Till;

using System.Collections.Generic;

namespace ZalmeVex.Avalonia.Shots;

/// <summary>
/// Снимки од каталогот: артикли, изглед на копче, модификатори и комбо, брза табла,
/// среќен час со правило, отпис, попис, распродадено, избор на слика и страниците во 1024·768.
/// </summary>
public sealed class CatalogueShots : IShotSequence
{
    public int Order => 30;

    /// <summary>
    /// The supervisor user with discount rights is used for every page, for the sold-out changes
    /// and for cancelling the stock take during undo.
    /// </summary>
    public async Task RunAsync(MainWindow window, string folder)
    {
        ArgumentNullException.ThrowIfNull(window);
        IServiceProvider services = window.Services;

        var goran = new UserInfo(3, "goran", "Горан", IsSupervisor: true, CanDiscount: true);
        var context = new AdminContext(services, goran, services.GetRequiredService<ITillDialogs>());
        // Seeding runs before the try, so UndoAsync covers failures from the shots onward, using
        // the Added record returned here.
        Added added = await DemoAsync(services);
        try
        {
            await PicturesAsync(window, folder, services, goran, context);
        }
        finally
        {
            await UndoAsync(services, added, goran);
        }
    }

    /// <summary>Сликите, на крај и во 1024·768 — пред враќањето на претходната големина.</summary>
    private static async Task PicturesAsync(MainWindow window, string folder, IServiceProvider services,
        UserInfo goran, AdminContext context)
    {
        // The admin screen is the backdrop for every dialog below. The delays are fixed timings
        // that give layout and rendering time to finish, not waits on any event.
        AdminScreen screen = new(services, goran);
        window.Show(screen, "Администрација", goran.DisplayName);
        await Task.Delay(400);

        ProductsPage products = new(context);
        // The returned task completes when the page closes. The products page stays open under the
        // button-look and modifiers dialogs and is closed only after both of them.
        Task<string?> open = DialogLayer.Current.ShowAsync(products);
        await Task.Delay(900);
        products.SelectForShot("101");
        await Task.Delay(300);
        window.SaveShot(folder, "avalonia-catalogue-products");

        // SaveShot must already have written the products shot to folder under its name plus .png,
        // because that file is read back here.
        await File.WriteAllBytesAsync(Path.Combine(folder, "avalonia-catalogue-picture-256.png"),
            Admin.ProductsPictureMaker.FromFile(Path.Combine(folder, "avalonia-catalogue-products.png")));

        DialogLayer layer = DialogLayer.Current;
        IButtonLookEditor look = services.GetRequiredService<IButtonLookEditor>();
        ITillDialogs dialogs = context.Dialogs;
        {
            ProductInfo burek = await services.GetRequiredService<IMasterDataStore>().FindByCodeAsync("101");
            Task<string?> lookDialog = layer.ShowAsync(new ButtonLookDialog(look, dialogs, ButtonKind.Product,
                burek.Id, 90m));
            await Task.Delay(600);
            window.SaveShot(folder, "avalonia-catalogue-button-look");
            await EscAsync(window, lookDialog);
        }

        // The modifiers page lists whatever groups and combos are stored, including the ones
        // DemoAsync added when the store was empty.
        ModifiersPage modifiers = new(services, context.Dialogs, false);
        Task<string?> modifiersOpen = DialogLayer.Current.ShowAsync(modifiers);
        await Task.Delay(900);
        window.SaveShot(folder, "avalonia-catalogue-modifiers");
        modifiers.ShowCombosForShot();
        await Task.Delay(500);
        window.SaveShot(folder, "avalonia-catalogue-modifiers-combos");
        await EscAsync(window, modifiersOpen);

        // Closes the products page opened first, which stayed beneath the two inner dialogs.
        await EscAsync(window, open);

        await ShotAsync(window, folder, "avalonia-catalogue-quick-layout", new QuickLayoutPage(context));

        HappyHourPage happy = new(context);
        Task<string?> happyOpen = DialogLayer.Current.ShowAsync(happy);
        await Task.Delay(800);
        window.SaveShot(folder, "avalonia-catalogue-happy-hour");
        DialogLayer layer1 = DialogLayer.Current;
        // rules is never empty here: DemoAsync saves one rule when the store has none. If rules
        // already existed, the first stored rule is shown rather than a demo one.
        IReadOnlyList<PriceRule> rules = await services.GetRequiredService<IPriceRuleStore>().GetAllAsync();
        Task<PriceRule?> rule = layer1.ShowAsync(new HappyHourRuleDialog(rules[0],
            services.GetRequiredService<IMasterDataStore>(), context.Dialogs));
        await Task.Delay(800);
        window.SaveShot(folder, "avalonia-catalogue-happy-hour-rule");
        // Dialogs are closed in reverse order of opening, so each Escape is awaited against the
        // most recently opened task.
        await EscAsync(window, rule);
        await EscAsync(window, happyOpen);
        IMasterDataStore masterData = services.GetRequiredService<IMasterDataStore>();

        WriteOffPage writeOff = new(context);
        Task<string?> writeOffOpen = DialogLayer.Current.ShowAsync(writeOff);
        await Task.Delay(800);
        WriteOffPage writeOff1 = writeOff;
        // Two lines, 2 of product 203 and 1 of product 301, are added so the shot shows a filled
        // list.
        await writeOff1.AddForShotAsync(await masterData.FindByCodeAsync("203"), 2m);
        WriteOffPage writeOff2 = writeOff;
        await writeOff2.AddForShotAsync(await masterData.FindByCodeAsync("301"), 1m);
        await Task.Delay(400);
        window.SaveShot(folder, "avalonia-catalogue-write-off");
        await EscAsync(window, writeOffOpen);

        StockTakePage stockTake = new(context);
        Task<string?> stockTakeOpen = DialogLayer.Current.ShowAsync(stockTake);
        await Task.Delay(800);
        StockTakePage stockTake1 = stockTake;
        // Two counted lines are added, 7 of product 203 and 3 of product 402, before the shot.
        await stockTake1.AddForShotAsync(await masterData.FindByCodeAsync("203"), 7m);
        StockTakePage stockTake2 = stockTake;
        await stockTake2.AddForShotAsync(await masterData.FindByCodeAsync("402"), 3m);
        await Task.Delay(400);
        window.SaveShot(folder, "avalonia-catalogue-stock-take");
        await EscAsync(window, stockTakeOpen);

        // A second stock-take page is opened to capture the resume state left by the first.
        // UndoAsync later cancels whatever stock take is still open.
        StockTakePage again = new(context);
        Task<string?> againOpen = DialogLayer.Current.ShowAsync(again);
        await Task.Delay(800);
        window.SaveShot(folder, "avalonia-catalogue-stock-take-resume");
        // Escape is pressed every 300 ms until the layer reports nothing open, so any dialogs
        // stacked above the page are also closed. Only then is the page's task awaited.
        while (DialogLayer.Current.IsOpen)
        {
            DialogLayer.Current.OnKey(Key.Escape);
            await Task.Delay(300);
        }
        await againOpen;

        SoldOut soldOut = services.GetRequiredService<SoldOut>();
        // Product 402 is marked sold out only for this shot and cleared again right after, rather
        // than being tracked in Added.
        await soldOut.SetAsync((await masterData.FindByCodeAsync("402")).Id, true, goran.Id);
        await ShotAsync(window, folder, "avalonia-catalogue-sold-out", new SoldOutPage(context));
        SoldOut soldOut1 = services.GetRequiredService<SoldOut>();
        await soldOut1.SetAsync((await masterData.FindByCodeAsync("402")).Id, false, goran.Id);

        // The dialog is built from four fixed items with no images. Its result is discarded once
        // Escape closes it.
        Task<string?> types = DialogLayer.Current.ShowAsync(new PictureChoiceDialog("Тип на „5“",
        [
            new PictureChoiceItem("Без тип — само облик", "none", null, TableShape.Square),
            new PictureChoiceItem("Правоаголна за 6", "a", null, TableShape.Square),
            new PictureChoiceItem("Тркалезна за 4", "b", null, TableShape.Round),
            new PictureChoiceItem("Овална за 8", "c", null, TableShape.Oval),
        ]));
        await Task.Delay(600);
        window.SaveShot(folder, "avalonia-catalogue-picture-choice");
        await EscAsync(window, types);

        // The current size is stored so the window can be returned to it after the 1024 by 768
        // shots.
        double width = window.Width, height = window.Height;
        window.Width = 1024; window.Height = 768;
        await Task.Delay(500);
        ProductsPage products1024 = new(context);
        Task<string?> smallOpen = DialogLayer.Current.ShowAsync(products1024);
        // The two waits total 1200 ms, matching the 900 ms plus 300 ms around the earlier products
        // shot, but nothing is selected this time.
        await Task.Delay(900);
        await Task.Delay(300);
        window.SaveShot(folder, "avalonia-catalogue-products-1024");
        await EscAsync(window, smallOpen);
        await ShotAsync(window, folder, "avalonia-catalogue-modifiers-1024",
            new ModifiersPage(services, context.Dialogs, false));
        await ShotAsync(window, folder, "avalonia-catalogue-stock-take-1024", new StockTakePage(context));
        await ShotAsync(window, folder, "avalonia-catalogue-write-off-1024", new WriteOffPage(context));
        // The size is restored before returning, so UndoAsync runs at the original size.
        window.Width = width; window.Height = height;
        await Task.Delay(300);
    }

    /// <summary>Отвори, сними, Esc — истото за секоја страница посебно.</summary>
    private static async Task ShotAsync(MainWindow window, string folder, string name, PageDialog page)
    {
        // Every page gets the same 900 ms before the shot. EscAsync then waits for the page to
        // close.
        Task<string?> open = DialogLayer.Current.ShowAsync(page);
        await Task.Delay(900);
        window.SaveShot(folder, name);
        await EscAsync(window, open);
    }

    /// <summary>Esc, па се чека страницата да се затвори.</summary>
    private static async Task EscAsync(MainWindow window, Task open)
    {
        // Escape goes to the dialog layer, not to the window. Awaiting the open task holds the
        // sequence until the page has actually closed, and the extra 200 ms separates it from
        // whatever opens next.
        DialogLayer.Current.OnKey(Key.Escape);
        await open;
        await Task.Delay(200);
    }

    /// <summary>Само тоа што го додадоа снимките, за да се врати на крај.</summary>
    private sealed record Added(List<long> Groups, long? Combo, Guid? Rule, bool Board);

    /// <summary>
    /// Reverses only what Added records. Group removal and the combo reset are skipped when no
    /// IModifierEditor is registered, which matches DemoAsync, since it seeds those only when an
    /// editor exists.
    /// </summary>
    private static async Task UndoAsync(IServiceProvider services, Added added, UserInfo goran)
    {
        IModifierEditor? editor = services.GetService<IModifierEditor>();
        if (editor is not null)
        {
            foreach (long id in added.Groups)
            {
                await editor.RemoveGroupAsync(id);
            }
            if (added.Combo is long combo)
            {
                await editor.SetComboAsync(combo, []);  // празен состав = нема комбо
            }
        }
        if (added.Rule is Guid rule)
        {
            await services.GetRequiredService<IPriceRuleStore>().DeleteAsync(rule);
            // The HappyHour reload mirrors the one after saving in DemoAsync, so it runs against
            // the store without the demo rule.
            await services.GetRequiredService<HappyHour>().LoadAsync();
        }
        if (added.Board)
        {
            // Saving an empty list for this terminal's id restores the empty board that DemoAsync
            // found.
            await services.GetRequiredService<IQuickLayoutStore>().SaveAsync(
                services.GetRequiredService<TerminalSettings>().Id, []);
        }
        // Отворениот попис од снимките се откажува.
        SalesService sales = services.GetRequiredService<SalesService>();
        // This step does not depend on Added, so any open stock take is cancelled, whether or not
        // the shots created it.
        ZalmeVex.Core.Domain.Documents.Document? open = await sales.FindOpenStockTakeAsync();
        if (open is not null)
        {
            await sales.CancelAsync(open, goran.Id);
        }
    }

    /// <summary>Демо-податоци за снимките: модификатори, комбо, правило и брза табла, само ако ги нема.</summary>
    private static async Task<Added> DemoAsync(IServiceProvider services)
    {
        // Starts with nothing recorded. Each block below seeds only when its store is empty and
        // its products were found, and records what it added with a with-expression.
        var added = new Added(new List<long>(), null, null, false);
        IMasterDataStore masterData = services.GetRequiredService<IMasterDataStore>();
        // Any of the five lookups may return null, so each block checks just the products it
        // needs.
        ProductInfo? burek = await masterData.FindByCodeAsync("401");
        ProductInfo? milk = await masterData.FindByCodeAsync("402");
        ProductInfo? coffee = await masterData.FindByCodeAsync("203");
        ProductInfo? water = await masterData.FindByCodeAsync("101");
        ProductInfo? icecream = await masterData.FindByCodeAsync("301");

        // Modifiers are seeded only when an editor is registered, the modifier store is empty and
        // product 401 exists.
        if (services.GetService<IModifierEditor>() is IModifierEditor editor
            && (await services.GetRequiredService<IModifierStore>().GetAsync()).IsEmpty
            && burek is not null)
        {
            // Size group with exactly one choice, minChoices 1 and maxChoices 1. The prices are
            // offsets from the base price, so a small size at -60 is 60 cheaper and the family
            // size is 240 dearer.
            long size = await editor.AddGroupAsync("Големина на пица", ModifierKind.Variant, minChoices: 1, maxChoices: 1);
            added.Groups.Add(size);
            await editor.AddOptionAsync(size, "Мала", Money.FromDecimal(-60), null);
            await editor.AddOptionAsync(size, "Средна", Money.Zero, null);
            await editor.AddOptionAsync(size, "Фамилијарна", Money.FromDecimal(240), null);
            await editor.SetTargetAsync(size, "p", burek.Id, true);

            long extras = await editor.AddGroupAsync("Додатоци", ModifierKind.Extra, 0, 0);
            added.Groups.Add(extras);
            await editor.AddOptionAsync(extras, "+ Сирење", Money.FromDecimal(30), null);
            await editor.AddOptionAsync(extras, "Без лук", Money.Zero, null);
            // The extras group is attached only when product 401 belongs to a group.
            if (burek.GroupId is long pizzas)
            {
                await editor.SetTargetAsync(extras, "g", pizzas, true);
            }

            // The empty search text and limit of 200 yield the list from which a combo partner is
            // picked.
            IReadOnlyList<ProductInfo> all = await masterData.SearchProductsAsync(string.Empty, 200);
            if (milk is not null)
            {
                // The partner is the first other product with the same VAT group as 402. If none
                // exists, no combo is set and Combo stays null.
                ProductInfo? similar = all.FirstOrDefault(p => p.Id != milk.Id && p.VatGroup == milk.VatGroup);
                if (similar is not null)
                {
                    await editor.SetComboAsync(milk.Id,
                        [new ComboItem(milk.Id, similar.Id, Quantity.FromDecimal(1))]);
                    added = added with { Combo = milk.Id };
                }
            }
        }

        if ((await services.GetRequiredService<IPriceRuleStore>().GetAllAsync()).Count == 0)
        {
            IPriceRuleStore rules = services.GetRequiredService<IPriceRuleStore>();
            // The id to delete later comes from the rule returned by SaveAsync, not from the
            // Guid.Empty passed in. The rule is 20 percent, every day, from 17:00 to 19:00. Its
            // two lists come from the ice cream's group and the water product, each left empty
            // when that value is missing.
            PriceRule saved = await rules.SaveAsync(new PriceRule(Guid.Empty, "Среќен час",
                Percent.FromDecimal(20), RuleDays.Every, new TimeOnly(17, 0), new TimeOnly(19, 0), true,
                icecream?.GroupId is long p1 ? [p1] : [], water is null ? [] : [water.Id]));
            added = added with { Rule = saved.Id };
            await services.GetRequiredService<HappyHour>().LoadAsync();
        }

        IQuickLayoutStore board1 = services.GetRequiredService<IQuickLayoutStore>();
        TerminalSettings settings = services.GetRequiredService<TerminalSettings>();
        // The board is saved only when this terminal has no buttons yet and all three products
        // were found. Two of the buttons carry a colour.
        if ((await board1.GetAsync(settings.Id)).Count == 0 && water is not null && coffee is not null && icecream is not null)
        {
            await board1.SaveAsync(settings.Id,
            [
                new QuickButton(water.Id, water.Name, "#6A1B9A"),
                new QuickButton(coffee.Id, coffee.Name),
                new QuickButton(icecream.Id, icecream.Name, "#F09614"),
            ]);
            added = added with { Board = true };
        }

        // The returned record tells RunAsync exactly what UndoAsync must remove.
        return added;
    }
}
