/*
 * Opens the admin screen and captures the table layout, a new-table name prompt, and the service,
 * staff, phones and clock pages. It does this first at the current size and then at 1024×768 with
 * a "-1024" suffix, restoring the size in finally. Pages open on the shared dialog layer and are
 * closed through EscAsync, which sends Escape and awaits their task. The name prompt opens over
 * the layout page, so it is closed first.
 */
using ZalmeVex.Avalonia.Admin;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;
using Microsoft.Extensions.DependencyInjection;

namespace ZalmeVex.Avalonia.Shots;

/// <summary>
/// Администрација: распоред на маси (и нова маса пред запишувањето),
/// Обслужување, Персонал, Телефони и Часовник. Во тековната големина и во 1024×768.
/// </summary>
public sealed class Parity2FloorStaffShots : IShotSequence
{
    public int Order => 92;

    public async Task RunAsync(MainWindow window, string folder)
    {
        ArgumentNullException.ThrowIfNull(window);
        var services = window.Services;
        var user = new UserInfo(3, "goran", "Горан", true, true);
        var context = new AdminContext(services, user, services.GetRequiredService<ITillDialogs>());
        window.Show(new AdminScreen(services, user), "Администрација", user.DisplayName);
        await Task.Delay(500);

        await AllAsync(window, folder, services, context, string.Empty);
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

    private static async Task AllAsync(MainWindow window, string folder,
        IServiceProvider services, AdminContext context, string suffix)
    {
        var layer = DialogLayer.Current;
        var floor = layer.ShowAsync<string>(new FloorSetupPage(services, context.User));
        await Task.Delay(900);
        // One Down key goes to the dialog layer before the capture, so the shot shows the page
        // after that key has been handled.
        layer.OnKey(global::Avalonia.Input.Key.Down);
        await Task.Delay(300);
        window.SaveShot(folder, "avalonia-parity2-tables" + suffix);
        // Името на новата маса се проверува со истиот проверувач со кој се
        // запишува, уште пред зачувувањето.
        var setup = FloorSetup.For(services, context.User);
        var name = layer.ShowAsync<string>(new TextDialog(
            "Нова маса", "Име на новата маса", "1", 100, false,
            v => setup.TableNameProblemAsync(v)));
        await Task.Delay(400);
        // Return is sent to the name prompt and the capture follows 500 ms later; the prompt's
        // task is awaited only at the Escape below.
        layer.OnKey(global::Avalonia.Input.Key.Return);
        await Task.Delay(500);
        window.SaveShot(folder, "avalonia-parity2-tables-new" + suffix);
        // Closed from the top down: the name prompt first, then the floor layout page beneath it.
        await EscAsync(name);
        await EscAsync(floor);

        await ShotAsync(window, folder, "avalonia-parity2-service" + suffix,
            new ServicePage(context));

        var staff = new StaffPage(context);
        var staffShown = layer.ShowAsync<string>(staff);
        await Task.Delay(700);
        // The staff list is searched by display name; with no match, the capture shows the page as
        // opened, without ShowForShot.
        var marko = (await services.GetRequiredService<IStaffEditor>().ListAsync())
            .FirstOrDefault(e => e.DisplayName == "Ана");
        if (marko is not null)
        {
            staff.ShowForShot(marko);
            await Task.Delay(400);
        }
        window.SaveShot(folder, "avalonia-parity2-staff" + suffix);
        await EscAsync(staffShown);

        await ShotAsync(window, folder, "avalonia-parity2-phones" + suffix, new PhonesPage(context));

        var clock = new ClockPage(context);
        var clockShown = layer.ShowAsync<string>(clock);
        await Task.Delay(700);
        // As on the layout page, one Down key is sent before the clock capture.
        layer.OnKey(global::Avalonia.Input.Key.Down);
        await Task.Delay(300);
        window.SaveShot(folder, "avalonia-parity2-clock" + suffix);
        await EscAsync(clockShown);
    }

    /// <summary>
    /// Follows the same open, wait, save and Escape pattern, with an 800 ms wait.
    /// </summary>
    private static async Task ShotAsync(MainWindow window, string folder, string name, PageDialog page)
    {
        var open = DialogLayer.Current.ShowAsync<string>(page);
        await Task.Delay(800);
        window.SaveShot(folder, name);
        await EscAsync(open);
    }

    private static async Task EscAsync(Task open)
    {
        DialogLayer.Current.OnKey(global::Avalonia.Input.Key.Escape);
        await open;
        await Task.Delay(200);
    }
}
