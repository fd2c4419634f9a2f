using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.GuestScreen;

/// <summary>
/// The guest screen of this till: a <see cref="GuestScreenWindow"/> on the monitor chosen in the
/// settings (<see cref="GuestScreenKeys"/>), opened when it is switched on and there is such a
/// monitor beside the cashier's own.
/// </summary>
public static class AvaloniaGuestScreen
{
    private static GuestScreenWindow? _window;

    /// <summary>Whether the guest screen is open now.</summary>
    public static bool IsShowing => _window is not null;

    /// <summary>
    /// Opens the guest screen as the settings say, closing one already open first; it stays shut
    /// when it is switched off or only the cashier's monitor is there.
    /// </summary>
    public static async Task StartAsync(IServiceProvider services, TopLevel owner)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(owner);
        Stop();
        var settings = services.GetService<ISettingsStore>();
        if (settings is null || !await settings.GetBoolAsync(GuestScreenKeys.Enabled, false))
            return;
        var wanted = await settings.GetAsync(GuestScreenKeys.Display);
        var own = owner.Screens?.ScreenFromTopLevel(owner);
        var screens = owner.Screens?.All ?? [];
        // The named monitor; without a name the first that is not the cashier's.
        var screen = screens.FirstOrDefault(s => !string.IsNullOrEmpty(wanted) && s.DisplayName == wanted)
            ?? screens.FirstOrDefault(s => !Equals(s, own));
        if (screen is null)
            return;
        var view = new GuestScreenView(services);
        await view.LoadAsync();
        _window = new GuestScreenWindow(view, screen);
        _window.Closed += (_, _) => _window = null;
        _window.Show();
    }

    /// <summary>Closes the guest screen.</summary>
    public static void Stop()
    {
        var window = _window;
        _window = null;
        window?.Close();
    }

    /// <summary>Reads the promotion pictures again after they changed.</summary>
    public static void ReloadPictures() => _ = _window?.View.LoadPicturesAsync();

    /// <summary>Shows a small bill so the screen can be judged from the setup page.</summary>
    public static void Demo() => _window?.View.ShowBill(GuestBill.Demo());

    /// <summary>The names of the monitors the owner's computer has, in the system's order.</summary>
    public static IReadOnlyList<string> Monitors(TopLevel owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        return (owner.Screens?.All ?? []).Select(s => s.DisplayName ?? string.Empty).ToList();
    }

    /// <summary>
    /// A picture for the guest screen as PNG, no larger than 1920 by 1080; a file that is no
    /// picture throws <see cref="InvalidOperationException"/>.
    /// </summary>
    public static Task<byte[]> EncodeAsync(Stream stream) => Task.Run(() =>
    {
        Bitmap picture;
        try { picture = Bitmap.DecodeToWidth(stream, 1920); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException)
        {
            throw new InvalidOperationException("Датотеката не е слика.", ex);
        }
        using (picture)
        {
            using var shrunk = picture.PixelSize.Height > 1080
                ? picture.CreateScaledBitmap(new(picture.PixelSize.Width * 1080 / picture.PixelSize.Height, 1080))
                : null;
            using var output = new MemoryStream();
            (shrunk ?? picture).Save(output);
            return output.ToArray();
        }
    });

    /// <summary>Shows the bill as it stands; null (no order) empties the screen.</summary>
    public static void ShowBill(Document? document) => _window?.View.ShowBill(document is null ? null! : GuestBill.Of(document));

    internal static GuestScreenView? View => _window?.View;
}

/// <summary>The till's <see cref="IGuestDisplay"/>: hands the bill to the guest screen on the UI thread.</summary>
public sealed class AvaloniaGuestDisplay : IGuestDisplay
{
    public void ShowBill(GuestBill bill) =>
        Dispatcher.UIThread.Post(() => AvaloniaGuestScreen.View?.ShowBill(bill));

    public void Paid(GuestBill bill, string how, int? number) =>
        Dispatcher.UIThread.Post(() => AvaloniaGuestScreen.View?.Paid(bill, how, number));
}
