/*
 * Takes screenshots of the administrator's device dialogs and of the guest screen, at full width
 * and at 1024 wide. Each dialog goes through ShotAsync, which opens it, waits, saves a shot and
 * presses Escape until no dialog is left. Stations are seeded only when the store has none, and
 * the try/finally removes them again. The guest screen is never shown in the window; it is laid
 * out and rendered straight to PNG files by Draw.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Admin;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.GuestScreen;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Shots;

/// <summary>
/// Administrator's devices: the fiscal device, the printer, the stations and the guest screen.
/// When the station list is empty, two stations with their colours are seeded and the first
/// product group is routed to one of them for the shots; the stations are removed again afterwards.
/// </summary>
public sealed class DevicesShots : IShotSequence
{
    public int Order => 40;

    public async Task RunAsync(MainWindow window, string folder)
    {
        ArgumentNullException.ThrowIfNull(window);
        IServiceProvider services = window.Services;
        UserInfo administrator = new(3, "goran", "Горан", true, true);

        // The admin screen is shown and given half a second to settle before any dialog is opened
        // over it.
        AdminScreen tabs = new(services, administrator);
        window.Show(tabs, "Администрација", administrator.DisplayName);
        await Task.Delay(500);
        AdminContext context = new(services, administrator, services.GetRequiredService<ITillDialogs>());

        await ShotAsync(window, folder, "avalonia-devices-fiscal",
            () => DevicesEntries.OpenFiscalAsync(context), 1200);
        await ShotAsync(window, folder, "avalonia-devices-printer",
            () => DevicesEntries.OpenPrinterAsync(context), 900);
        // This is shot before any seeding, so it shows the station list as the store holds it.
        await ShotAsync(window, folder, "avalonia-devices-stations-free",
            () => DevicesEntries.OpenStationsAsync(context), 700);

        // Without an editor, made stays empty and the finally loop does nothing, so editor! is
        // only reached when stations were added.
        IStationEditor? editor = services.GetService<IStationEditor>();
        List<long> made = [];
        if (editor is not null && (await services.GetRequiredService<IStationStore>().GetAsync()).IsEmpty)
        {
            made.Add(await editor.AddAsync("Кујна", "#E65100"));
            made.Add(await editor.AddAsync("Шанк", "#1565C0"));
            ProductGroupInfo? group = (await services.GetRequiredService<IMasterDataStore>().GetGroupsAsync()).FirstOrDefault();
            // The group is routed to the second seeded station, made[1].
            if (group is not null) { await editor.RouteGroupAsync(group.Id, made[1]); }
        }
        try
        {
            StationsPage page = new(services, administrator, StationSource.Local);
            // The returned task completes only when the page is closed, so it is awaited after
            // Escape and not before the shot.
            Task<string?> shown = DialogLayer.Current.ShowAsync<string>(page);
            await Task.Delay(1000);
            window.SaveShot(folder, "avalonia-devices-stations");
            page.ShowPrinters();
            await Task.Delay(600);
            window.SaveShot(folder, "avalonia-devices-stations-printers");
            Escape(window);
            await shown;

            // The narrow shots use fresh dialogs opened after the resize; width 1366 is set back
            // at the end of the try.
            window.Width = 1024;
            await Task.Delay(600);
            StationsPage small = new(services, administrator, StationSource.Local);
            Task<string?> smallShown = DialogLayer.Current.ShowAsync<string>(small);
            await Task.Delay(900);
            window.SaveShot(folder, "avalonia-devices-stations-1024");
            Escape(window);
            await smallShown;
            await ShotAsync(window, folder, "avalonia-devices-guest-settings-1024",
                () => DevicesEntries.OpenGuestScreenAsync(context), 900);
            await ShotAsync(window, folder, "avalonia-devices-fiscal-1024",
                () => DevicesEntries.OpenFiscalAsync(context), 1000);
            window.Width = 1366;
            await Task.Delay(600);
        }
        finally
        {
            // Only the stations added above are removed, in the order they were added.
            foreach (long station in made) { await editor!.RemoveAsync(station); }
        }
        await ShotAsync(window, folder, "avalonia-devices-guest-settings",
            () => DevicesEntries.OpenGuestScreenAsync(context), 900);

        GuestScreenView guest = new(services);
        await guest.LoadAsync();
        Draw(guest, folder, "avalonia-devices-guest-idle");
        // Nine lines: for i divisible by 4 (4, 8) the name is fixed, the integer is 1 and the flag
        // is true; for i divisible by 3 (3, 6, 9) a note is set; the amount is i*60, so i=8 gives
        // 480.
        List<GuestLine> lines = [.. Enumerable.Range(1, 9).Select(i => new GuestLine(Guid.NewGuid(),
            i % 4 == 0 ? "сирење" : $"Ставка {i}", i % 3 == 0 ? "попуст −10 %" : null,
            i % 4 == 0 ? 1 : i, i * 60m, i % 4 == 0))];
        guest.ShowBill(new GuestBill(lines, lines.Sum(l => l.Total)));
        Draw(guest, folder, "avalonia-devices-guest-bill");
        guest.Paid(GuestBill.Demo(), "готовина", 12);
        Draw(guest, folder, "avalonia-devices-guest-thanks");
    }

    /// <summary>
    /// open() is not awaited at once because it completes only when its dialog closes. Escape is
    /// repeated while any dialog is open, which also closes nested ones, and then the task is
    /// awaited.
    /// </summary>
    private static async Task ShotAsync(MainWindow window, string folder, string name, Func<Task> open, int wait)
    {
        Task opened = open();
        await Task.Delay(wait);
        window.SaveShot(folder, name);
        while (window.Dialogs.IsOpen) { Escape(window); await Task.Delay(100); }
        await opened;
    }

    private static void Escape(MainWindow window) => window.Dialogs.OnKey(global::Avalonia.Input.Key.Escape);

    /// <summary>
    /// The view sits in no window, so it is measured and arranged at 1366×768 by hand and rendered
    /// at 96 DPI, one pixel per unit.
    /// </summary>
    private static void Draw(GuestScreenView view, string folder, string name)
    {
        global::Avalonia.Size size = new(1366, 768);
        view.Measure(size);
        view.Arrange(new global::Avalonia.Rect(size));
        using global::Avalonia.Media.Imaging.RenderTargetBitmap bitmap =
            new(new global::Avalonia.PixelSize(1366, 768), new global::Avalonia.Vector(96, 96));
        bitmap.Render(view);
        bitmap.Save(Path.Combine(folder, name + ".png"));
    }
}
