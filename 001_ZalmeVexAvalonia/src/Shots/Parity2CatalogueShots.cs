/*
 * Opens the admin screen and captures a set of admin pages and dialogs twice: once at the current
 * size with no suffix and once at 1024×768 with "-1024", restoring the size in finally. Each page
 * is shown on the dialog layer, given a fixed wait and saved, then closed with Escape, after which
 * its task is awaited. The products page stays open while the button-look dialog and both modifier
 * pages are shown over it, so those three Escapes come first and the fourth closes the products
 * page.
 */
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;
using Microsoft.Extensions.DependencyInjection;

namespace ZalmeVex.Avalonia.Shots;

/// <summary>
/// Администрација: Производи, блендата за Изглед на копчето, уредникот на
/// модификатори, Брз распоред, Happy Hour, Отпис, Попис и Стока на залиха.
/// Во тековната големина и во 1024×768.
/// </summary>
public sealed class Parity2CatalogueShots : IShotSequence
{
    public int Order => 91;

    public async Task RunAsync(MainWindow window, string folder)
    {
        ArgumentNullException.ThrowIfNull(window);
        var services = window.Services;
        var user = new UserInfo(3, "goran", "Горан", true, true);
        var context = new AdminContext(services, user, services.GetRequiredService<ITillDialogs>());
        window.Show(new AdminScreen(services, user), "Администрација", user.DisplayName);
        await Task.Delay(400);

        await AllAsync(window, folder, services, context, string.Empty);
        // The size is read after the first pass, but the window has not been resized yet, so this
        // is still the starting size.
        var width = window.Width;
        var height = window.Height;
        window.Width = 1024;
        window.Height = 768;
        await Task.Delay(500);
        try
        {
            await AllAsync(window, folder, services, context, "-1024");
        }
        finally
        {
            window.Width = width;
            window.Height = height;
            await Task.Delay(300);
        }
    }

    /// <summary>
    /// Shows the pages in a fixed order and names every file with the given suffix.
    /// </summary>
    private static async Task AllAsync(MainWindow window, string folder,
        IServiceProvider services, AdminContext context, string suffix)
    {
        // Производи со избран артикал
        var products = new ProductsPage(context);
        var open = DialogLayer.Current.ShowAsync<string>(products);
        await Task.Delay(900);
        // Selects the item with code "101" so the capture shows a chosen article.
        products.SelectForShot("101");
        await Task.Delay(300);
        window.SaveShot(folder, "avalonia-parity2-products" + suffix);

        // Блендата за Изглед на копчето
        var master = services.GetRequiredService<IMasterDataStore>();
        var layer = DialogLayer.Current;
        var editor = services.GetRequiredService<IButtonLookEditor>();
        var dialogs = context.Dialogs;
        // An item with code 101 must exist, because beer!.Id throws if FindByCodeAsync returns
        // null.
        var beer = await master.FindByCodeAsync("101");
        var look = layer.ShowAsync<string>(new ButtonLookDialog(editor, dialogs, ButtonKind.Product, beer!.Id, 90m));
        await Task.Delay(600);
        window.SaveShot(folder, "avalonia-parity2-button-look" + suffix);
        await EscAsync(look);

        // Уредникот на модификатори, со и без право на измена
        await ShotAsync(window, folder, "avalonia-parity2-modifiers" + suffix,
            new ModifiersPage(services, context.Dialogs, false));
        await ShotAsync(window, folder, "avalonia-parity2-modifiers-readonly" + suffix,
            new ModifiersPage(services, context.Dialogs, readOnly: true));
        // This Escape closes the products page opened first, which is on top again now that the
        // dialogs above it are closed.
        await EscAsync(open);

        await ShotAsync(window, folder, "avalonia-parity2-quick-layout" + suffix, new QuickLayoutPage(context));
        await ShotAsync(window, folder, "avalonia-parity2-happy-hour" + suffix, new HappyHourPage(context));
        await ShotAsync(window, folder, "avalonia-parity2-write-off" + suffix, new WriteOffPage(context));
        await ShotAsync(window, folder, "avalonia-parity2-stock-take" + suffix, new StockTakePage(context));
        await ShotAsync(window, folder, "avalonia-parity2-sold-out" + suffix, new SoldOutPage(context));
    }

    /// <summary>
    /// Opens a page, waits 900 ms for it to render, saves it, then closes it through EscAsync.
    /// </summary>
    private static async Task ShotAsync(MainWindow window, string folder, string name, PageDialog page)
    {
        var open = DialogLayer.Current.ShowAsync<string>(page);
        await Task.Delay(900);
        window.SaveShot(folder, name);
        await EscAsync(open);
    }

    /// <summary>
    /// Sends Escape to the dialog layer, waits for the shown dialog's task to finish, then pauses
    /// 200 ms before the next dialog is opened.
    /// </summary>
    private static async Task EscAsync(Task open)
    {
        DialogLayer.Current.OnKey(global::Avalonia.Input.Key.Escape);
        await open;
        await Task.Delay(200);
    }
}
