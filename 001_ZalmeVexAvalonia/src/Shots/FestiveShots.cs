/*
 * Takes screenshots of the festive looks by faking the current day for each holiday theme. Pretend
 * sets the faked day and reapplies the look, and then the login screen, the guest screen and the
 * top bar are shot. The login screen is then set to show the room and shot in both floor views,
 * and the floor is shot in the plan view. Settings changed along the way are written back, and the
 * outer finally clears the faked day and returns to the home screen.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.GuestScreen;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Shots;

/// <summary>
/// The festive looks: for each occasion the login screen, the guest screen and the logo corner
/// of the top bar, by pretending the calendar to that day; then the login screen's room on each
/// occasion in both floor views, and the floor on New Year's Eve.
/// </summary>
public sealed class FestiveShots : IShotSequence
{
    public int Order => 90;

    public async Task RunAsync(MainWindow window, string folder)
    {
        IServiceProvider services = window.Services;
        ISettingsStore settings = services.GetRequiredService<ISettingsStore>();
        UserInfo marko = new(1, "marko", "Марко", false, false);
        try
        {
            foreach (HolidayTheme theme in Holidays.Themes)
            {
                Pretend(Day(theme));
                // The name joins the occasion slug and the theme index plus one; a New Year theme
                // with Index 1 gives "avalonia-festive-new-year-2".
                string name = $"avalonia-festive-{Slug(theme.Occasion)}-{theme.Index + 1}";
                window.Show(new LoginScreen(services), "Најава", string.Empty);
                await Task.Delay(1500);
                window.SaveShot(folder, $"{name}-login");

                GuestScreenView guest = new(services);
                await guest.LoadAsync();
                Draw(guest, folder, $"{name}-guest");

                // The top bar is drawn on its own as a 1366×68 strip.
                TopBar corner = new();
                corner.Show("Маси", "Марко");
                Draw(corner, new Size(1366, 68), folder, $"{name}-logo");
            }

            // The login screen set to show the room, on each occasion's look and in both
            // floor views; the settings are put back afterwards.
            string? view = await settings.GetAsync("floor.view");
            // The floor view read just above is kept so it can be written back; login.screen is
            // not read first, and it is reset to "Pin" afterwards.
            await settings.SetAsync("login.screen", "Room");
            try
            {
                // First throws if Holidays.Themes has no theme for one of these four occasions.
                foreach (Occasion occasion in new[] { Occasion.NewYear, Occasion.Christmas, Occasion.Birthday, Occasion.WomensDay })
                {
                    Pretend(Day(Holidays.Themes.First(t => t.Occasion == occasion)));
                    foreach ((string floor, string file) in new[] { ("Plan", "plan"), ("Grid", "tiles") })
                    {
                        await settings.SetAsync("floor.view", floor);
                        window.Show(new LoginScreen(services), "Најава", string.Empty);
                        await Task.Delay(1200);
                        window.SaveShot(folder, $"avalonia-festive-{Slug(occasion)}-room-{file}");
                    }
                }
            }
            finally
            {
                await settings.SetAsync("login.screen", "Pin");
                // When no floor view was stored, "Grid" is written instead.
                await settings.SetAsync("floor.view", view ?? "Grid");
            }

            // The floor on New Year's Eve, in the plan view.
            Pretend(new DateTime(2026, 12, 31, 20, 0, 0));
            // The faked day was just set by Pretend; the plan view is set only for this shot and
            // put back after it.
            await settings.SetAsync("floor.view", "Plan");
            window.ShowHome(marko);
            await Task.Delay(1200);
            window.SaveShot(folder, "avalonia-festive-new-year-floor");
            await settings.SetAsync("floor.view", view ?? "Grid");
        }
        finally
        {
            // The faked day is cleared and the look is applied again before the home screen is
            // shown, even when a shot fails.
            Holidays.Pretend(null);
            Festive.Look();
            window.ShowHome(marko);
        }
    }

    /// <summary>
    /// Each theme's Index pushes the year forward by one, so themes for the same occasion fall in
    /// different years. The default arm covers WomensDay and any other occasion.
    /// </summary>
    private static DateTime Day(HolidayTheme theme) => theme.Occasion switch
    {
        Occasion.NewYear => new DateTime(2026 + theme.Index, 12, 31, 20, 0, 0),
        Occasion.Christmas => new DateTime(2027 + theme.Index, 1, 7, 12, 0, 0),
        Occasion.Birthday => new DateTime(2027 + theme.Index, 10, 9, 12, 0, 0),
        _ => new DateTime(2027 + theme.Index, 3, 8, 12, 0, 0),
    };

    /// <summary>
    /// The day is set first and the look is applied after it.
    /// </summary>
    private static void Pretend(DateTime at)
    {
        Holidays.Pretend(at);
        Festive.Look();
    }

    /// <summary>
    /// Any occasion not named here, WomensDay included, gets "8-march".
    /// </summary>
    private static string Slug(Occasion occasion) => occasion switch
    {
        Occasion.NewYear => "new-year",
        Occasion.Christmas => "christmas",
        Occasion.Birthday => "birthday",
        _ => "8-march",
    };

    private static void Draw(Control view, string folder, string name)
        => Draw(view, new Size(1366, 768), folder, name);

    /// <summary>
    /// The size is cast to int for the pixel size, so fractional widths are truncated; 96 DPI keeps
    /// one pixel per unit.
    /// </summary>
    private static void Draw(Control view, Size size, string folder, string name)
    {
        view.Measure(size);
        view.Arrange(new Rect(size));
        using RenderTargetBitmap bitmap = new(new PixelSize((int)size.Width, (int)size.Height), new Vector(96, 96));
        bitmap.Render(view);
        bitmap.Save(Path.Combine(folder, name + ".png"));
    }
}
