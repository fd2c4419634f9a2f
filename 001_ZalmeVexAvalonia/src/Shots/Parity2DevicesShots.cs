/*
 * Opens the admin screen and captures the device, station, report, message and manual pages twice:
 * at the current size, and at 1024×768 with the files named "-1024". When a station editor is
 * registered and the station store is empty, two stations are added first so the station pages
 * have content. In finally, the ids kept in made are removed again and the size is restored. Each
 * capture opens its page through a delegate, waits a per-page time and saves, then closes every
 * open dialog with repeated Escape before awaiting the page's task.
 */
using ZalmeVex.Avalonia.Admin;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Application;
using Microsoft.Extensions.DependencyInjection;

namespace ZalmeVex.Avalonia.Shots;

/// <summary>
/// Администрација: Фискалната опрема, принтерот, Станиците (со принтерите и од
/// Stratus), Гостинскиот екран, Завршок, Извештаи, Пораки и Упатство.
/// Во тековната големина и во 1024×768.
/// </summary>
public sealed class Parity2DevicesShots : IShotSequence
{
    public int Order => 93;

    public async Task RunAsync(MainWindow window, string folder)
    {
        ArgumentNullException.ThrowIfNull(window);
        var services = window.Services;
        var user = new ZalmeVex.Core.Ports.UserInfo(3, "goran", "Горан", true, true);
        var context = new AdminContext(services, user, services.GetRequiredService<ZalmeVex.Till.ITillDialogs>());
        window.Show(new AdminScreen(services, user), "Администрација", user.DisplayName);
        await Task.Delay(400);

        // Две станици за сликите, ако ги нема; по сликите повторно се бришат.
        var editor = services.GetService<IStationEditor>();
        // Only the ids added by this run are kept, so stations that already existed are left alone
        // on cleanup.
        var made = new List<long>();
        if (editor is not null && (await services.GetRequiredService<IStationStore>().GetAsync()).IsEmpty)
        {
            made.Add(await editor.AddAsync("Кујна", "#E65100"));
            made.Add(await editor.AddAsync("Шанк", "#1565C0"));
        }
        var width = window.Width;
        var height = window.Height;
        try
        {
            await PicturesAsync(window, folder, context, string.Empty);
            window.Width = 1024;
            window.Height = 768;
            await Task.Delay(600);
            await PicturesAsync(window, folder, context, "-1024");
        }
        finally
        {
            window.Width = width;
            window.Height = height;
            await Task.Delay(300);
            foreach (var id in made)
                await editor!.RemoveAsync(id);
        }
    }

    private static async Task PicturesAsync(MainWindow window, string folder,
        AdminContext context, string suffix)
    {
        // Builds the file names; for example, Shot("fiscal") with suffix "-1024" gives
        // "avalonia-parity2-fiscal-1024".
        string Shot(string screen) => "avalonia-parity2-" + screen + suffix;

        await ShotAsync(window, folder, Shot("fiscal"),
            () => DevicesEntries.OpenFiscalAsync(context), 1200);
        await ShotAsync(window, folder, Shot("printer"),
            () => DevicesEntries.OpenPrinterAsync(context), 900);

        var stations = new StationsPage(context.Services, context.User,
            StationSource.Local);

        // The Stratus stations page is built only when ShotAsync calls this delegate.
        Task openStations() => DialogLayer.Current.ShowAsync<string>(new StationsPage(
            context.Services, context.User, StationSource.Stratus));
        var shown = DialogLayer.Current.ShowAsync<string>(stations);
        await Task.Delay(1000);
        window.SaveShot(folder, Shot("stations"));
        // The printers view is switched on in the same open page, so two captures come from one
        // dialog.
        stations.ShowPrinters();
        await Task.Delay(600);
        window.SaveShot(folder, Shot("stations-printers"));
        // CloseAllAsync is used instead of a single Escape, so every open dialog is closed before
        // the page's task is awaited.
        await CloseAllAsync(window);
        await shown;

        await ShotAsync(window, folder, Shot("stations-stratus"), openStations, 1000);
        await ShotAsync(window, folder, Shot("guest-screen"),
            () => DevicesEntries.OpenGuestScreenAsync(context), 900);
        await ShotAsync(window, folder, Shot("settlement"),
            () => SettlementEntry.OpenAsync(context), 900);

        var reports = new ReportsPage(services: context.Services);
        var reportsShown = DialogLayer.Current.ShowAsync<string>(reports);
        await Task.Delay(1000);
        window.SaveShot(folder, Shot("reports"));
        // The reports page stays open while tabs 2 and 6 are selected in turn, each followed by a
        // 400 ms wait and a capture.
        reports.ShowTabForPictures(2);
        await Task.Delay(400);
        window.SaveShot(folder, Shot("reports-bills"));
        reports.ShowTabForPictures(6);
        await Task.Delay(400);
        window.SaveShot(folder, Shot("reports-tables"));
        await CloseAllAsync(window);
        await reportsShown;

        await ShotAsync(window, folder, Shot("messages"),
            () => MessagesEntry.OpenAsync(context), 700);
        await ShotAsync(window, folder, Shot("manual-question"),
            () => ManualEntry.OpenAsync(context), 700);
        await ShotAsync(window, folder, Shot("manual"),
            () => ManualPage.ShowAsync(ZalmeVex.Till.ManualKind.User, null, true), 1500);
    }

    /// <summary>
    /// The wait is given in milliseconds and set per page; the calls above use values from 700 to
    /// 1500.
    /// </summary>
    private static async Task ShotAsync(MainWindow window, string folder, string name,
        Func<Task> open, int wait)
    {
        var opened = open();
        await Task.Delay(wait);
        window.SaveShot(folder, name);
        await CloseAllAsync(window);
        await opened;
    }

    /// <summary>
    /// Presses Escape every 150 ms for as long as the dialog layer reports a dialog open; with none
    /// open, it returns at once.
    /// </summary>
    private static async Task CloseAllAsync(MainWindow window)
    {
        while (window.Dialogs.IsOpen)
        {
            window.Dialogs.OnKey(global::Avalonia.Input.Key.Escape);
            await Task.Delay(150);
        }
    }
}
