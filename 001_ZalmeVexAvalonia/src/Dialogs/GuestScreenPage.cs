/*
 * Edits the second-monitor settings and the list of promotion pictures. Once attached, the page
 * loads the saved values through GuestScreenSetup, fills the controls and lists the pictures from
 * the promotion store with thumbnails. Adding, removing or moving a picture writes to the store,
 * reads the whole list back, reselects a picture by Id and tells AvaloniaGuestScreen to reload its
 * pictures. Saving turns the controls into GuestScreenValues and, if the setup reports no message,
 * starts the guest screen. Testing saves first and then shows a demo bill if the screen is
 * showing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;
using AvaloniaGuestScreen = ZalmeVex.Avalonia.GuestScreen.AvaloniaGuestScreen;
using AvaloniaTap = ZalmeVex.Avalonia.Controls.Tap;
using TapKind = ZalmeVex.Avalonia.Controls.TapKind;

namespace ZalmeVex.Avalonia.Dialogs;

/// <summary>Екран за гостинот — the settings of the second monitor that shows the guest the
/// bill, and the promotion pictures it shows between bills.</summary>
public sealed class GuestScreenPage : PageDialog
{
    private readonly IServiceProvider _services;
    private readonly GuestScreenSetup _setup;
    private readonly IGuestPromotionStore _promotions;
    private readonly CheckBox _enabled;
    private readonly ComboBox _display;
    private readonly TextBox _name;
    private readonly TextBox _slide;
    private readonly TextBox _thanks;
    private readonly CheckBox _happyHour;
    private readonly PickList _pictures;
    private readonly TextBlock _state;
    private readonly AvaloniaTap _add, _remove, _up, _down;
    /// <summary>
    /// Parallel to the combo box items by index, so SaveAsync can turn SelectedIndex back into a
    /// DeviceName.
    /// </summary>
    private IReadOnlyList<GuestMonitorChoice> _monitors = [];
    /// <summary>
    /// The promotions as last read from the store, in list order: row i of _pictures is _shown[i],
    /// which Selected relies on.
    /// </summary>
    private IReadOnlyList<GuestPromotion> _shown = [];

    public GuestScreenPage(IServiceProvider services) : base("Екран за гостинот",
        780, 720)
    {
        _services = services;
        _setup = new GuestScreenSetup(services.GetRequiredService<ISettingsStore>(),
            services.GetRequiredService<ITillDialogs>());
        _promotions = services.GetRequiredService<IGuestPromotionStore>();
        _enabled = new CheckBox { Content = "Вклучен: вториот монитор му ја покажува сметката на гостинот",
            FontSize = FontSize };
        _display = new ComboBox { Width = 320, Height = 46, FontSize = FontSize,
            VerticalContentAlignment = VerticalAlignment.Center };
        _name = DevicesUi.Field(320);
        _slide = DevicesUi.Field(170);
        _thanks = DevicesUi.Field(190);
        _happyHour = new CheckBox { Content = "Покажи го среќниот час", FontSize = FontSize,
            VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 8) };
        _pictures = new PickList(200) { Width = 520,
            VerticalAlignment = VerticalAlignment.Top };
        // Remove, up and down are checked again on every selection change, so they are only
        // enabled while a picture of the shop's own is selected.
        _pictures.SelectionChanged += _ => ShowButtons();
        _state = DevicesUi.StateLine();

        var content = new StackPanel { Spacing = 10 };
        content.Children.Add(_enabled);
        content.Children.Add(DevicesUi.Row(20,
            DevicesUi.Captioned("Мониторот свртен кон гостинот", _display),
            DevicesUi.Captioned("Име над сметката (празно: на касата)", _name)));
        content.Children.Add(DevicesUi.Row(20,
            DevicesUi.Captioned("Секунди по реклама", _slide),
            DevicesUi.Captioned("Секунди за „Благодариме“", _thanks),
            _happyHour));
        content.Children.Add(DevicesUi.Label("Реклами меѓу сметките (без нив: нашиот атом)",
            15));
        _add = DevicesUi.Button("Додади…", AddAsync, width: 160);
        _remove = DevicesUi.Button("Отстрани", RemoveAsync, width: 160);
        _up = DevicesUi.Button("Порано", () => MoveAsync(-1), width: 160);
        _down = DevicesUi.Button("Подоцна", () => MoveAsync(1), width: 160);
        var buttons = new StackPanel { Spacing = 6 };
        buttons.Children.Add(_add);
        buttons.Children.Add(_remove);
        buttons.Children.Add(_up);
        buttons.Children.Add(_down);
        content.Children.Add(DevicesUi.Row(12, _pictures, buttons));
        content.Children.Add(_state);

        Body = new ScrollViewer { Content = content };
        AddButton("Проба", TestAsync);
        AddButton("Зачувај", async () => await SaveAsync(), TapKind.Primary);

        // Posted to the UI dispatcher so loading runs after attaching finishes, when Owner can
        // find the page's TopLevel. It runs again each time the page is attached.
        AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(async () => await LoadAsync());
    }

    /// <summary>The window the page is shown in, or the main window.</summary>
    private TopLevel? Owner => TopLevel.GetTopLevel(this) ?? MainWindow.Current;


    private async Task LoadAsync()
    {
        var values = await _setup.LoadAsync();
        _enabled.IsChecked = values.Enabled;
        _name.Text = values.Title;
        _slide.Text = values.SlideSeconds;
        _thanks.Text = values.ThanksSeconds;
        _happyHour.IsChecked = values.HappyHour;
        FillDisplays(values.Display);
        await ShowPicturesAsync();
        ShowState();
    }

    private void FillDisplays(string saved)
    {
        // With no TopLevel the monitor list is empty. GuestScreenSetup.Monitors builds the choices
        // and the index to select from the monitors and the saved name.
        var (monitors, selected) = GuestScreenSetup.Monitors(
            Owner is { } top ? AvaloniaGuestScreen.Monitors(top) : [], saved);
        _monitors = monitors;
        _display.ItemsSource = monitors.Select(choice => choice.Text).ToList();
        _display.SelectedIndex = selected;
    }

    private async Task ShowPicturesAsync(Guid? select = null)
    {
        _shown = await _promotions.GetAllAsync();
        _pictures.SetItems(_shown.Select(picture =>
        {
            // A picture whose bytes cannot be decoded gets a null thumbnail, leaving its dark
            // border empty instead of failing the whole list.
            var thumbnail = Thumbnail(picture.Image);
            return DevicesUi.Row(ThumbnailGap,
                new Border { Width = ThumbnailWidth, Height = ThumbnailHeight,
                    Background = ZalmeVex.Avalonia.Controls.Ui.Dark, ClipToBounds = true,
                    Child = thumbnail },
                new TextBlock { Text = picture.IsFromStratus ? "од Stratus" : $"{picture.SortOrder}.",
                    FontSize = FontSize, VerticalAlignment = VerticalAlignment.Center });
        }));
        // FindIndex gives -1 when select is null or no longer in the list. The list is then left
        // with no selection, and ShowButtons disables remove and move.
        var index = _shown.ToList().FindIndex(picture => picture.Id == select);
        _pictures.SelectedIndex = index;
        ShowButtons();
    }

    /// <summary>
    /// Only the listed decode exceptions are caught and return null. Any other exception still
    /// propagates.
    /// </summary>
    private static Control? Thumbnail(byte[] jpeg)
    {
        try
        {
            using var stream = new MemoryStream(jpeg);
            return new Image { Source = new Bitmap(stream), Width = ThumbnailWidth,
                Height = ThumbnailHeight, Stretch = Stretch.UniformToFill };
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
            or IOException or NotSupportedException) { return null; }
    }

    /// <summary>
    /// The bounds check keeps a stale or -1 selection index from reading outside _shown.
    /// </summary>
    private GuestPromotion? Selected => _pictures.SelectedIndex >= 0
        && _pictures.SelectedIndex < _shown.Count ? _shown[_pictures.SelectedIndex] : null;

    private void ShowButtons()
    {
        var picture = Selected;
        var own = picture is { IsFromStratus: false };
        _remove.Enabled = own;
        _up.Enabled = own;
        _down.Enabled = own;
    }

    private async Task AddAsync()
    {
        await using var files = await FileChooser.OpenFilesAsync("Реклама за екранот на гостинот",
            FileKind.StillPictures, FileChooser.PicturePlaces);
        // Nothing happens when the chooser returns no result.
        if (files is null) return;
        // Disabled during the import so it cannot be started twice. The finally block always
        // enables it again.
        _add.Enabled = false;
        try
        {
            GuestPromotion? last = null;
            // Files are encoded and stored one at a time. If one fails, the files stored before it
            // stay in the store, and the catch blocks reload the list so they are shown. last ends
            // as the newest picture, which is selected after the reload.
            foreach (var path in files.Paths)
            {
                await using var stream = File.OpenRead(path);
                last = await _promotions.AddAsync(await AvaloniaGuestScreen.EncodeAsync(stream));
            }
            await ShowPicturesAsync(last?.Id);
            DevicesUi.Show(_state, new SetupMessage(GuestScreenSetup.Added(files.Paths.Count), false));
            AvaloniaGuestScreen.ReloadPictures();
        }
        catch (InvalidOperationException ex) { await ShowPicturesAsync(); DevicesUi.Show(_state, new SetupMessage(ex.Message, true)); }
        catch (Exception ex) { Serilog.Log.Warning(ex, "Guest screen picture not taken"); await ShowPicturesAsync(); DevicesUi.Show(_state, new SetupMessage("Сликата не е додадена: " + ex.Message, true)); }
        finally { _add.Enabled = true; }
    }

    private async Task RemoveAsync()
    {
        // Only a picture of the shop's own is removed, and only when the setup's RemoveAsync
        // returns true. Otherwise the list and the guest screen are left untouched.
        if (Selected is not { IsFromStratus: false } picture || !await _setup.RemoveAsync(this, _promotions, picture))
        { return; }
        await ShowPicturesAsync();
        DevicesUi.Show(_state, new SetupMessage("Рекламата е отстранета.", false));
        AvaloniaGuestScreen.ReloadPictures();
    }

    private async Task MoveAsync(int by)
    {
        if (Selected is not { IsFromStratus: false } picture) return;
        // by is -1 for Порано and +1 for Подоцна. After the move the same picture is reselected by
        // Id, so repeated taps keep moving it.
        await _promotions.MoveAsync(picture.Id, by);
        await ShowPicturesAsync(picture.Id);
        AvaloniaGuestScreen.ReloadPictures();
    }

    /// <summary>Зачувај — saves the choices and starts the guest screen with them.</summary>
    private async Task<bool> SaveAsync()
    {
        // Without a valid selection in the monitor list, the display passed on is null.
        var display = _display.SelectedIndex >= 0 && _display.SelectedIndex < _monitors.Count
            ? _monitors[_display.SelectedIndex].DeviceName : null;
        // Null text becomes an empty string. Checking the values is left to the setup: a non-null
        // message means the save failed, and it is shown before returning false without starting
        // anything.
        var message = await _setup.SaveAsync(new GuestScreenValues(_enabled.IsChecked == true, display,
            _name.Text ?? "", _slide.Text ?? "", _thanks.Text ?? "", _happyHour.IsChecked == true));
        if (message is { } failed) { DevicesUi.Show(_state, failed); return false; }
        // The guest screen is started only when a TopLevel is found.
        if (Owner is { } top) await AvaloniaGuestScreen.StartAsync(_services, top);
        ShowState("Зачувано");
        return true;
    }

    /// <summary>Проба — saves what is on screen and shows a test bill on the guest screen.</summary>
    private async Task TestAsync()
    {
        // The result of the save is ignored. The demo depends only on IsShowing, so after a failed
        // save the demo still appears on a screen that is already showing.
        await SaveAsync();
        if (AvaloniaGuestScreen.IsShowing)
        {
            AvaloniaGuestScreen.Demo();
            DevicesUi.Show(_state, new SetupMessage(
                "Погледнете го мониторот на гостинот: таму е пробна сметка.", false));
        }
    }

    /// <summary>
    /// The line reflects whether the guest screen is showing, whether Вклучен is checked, and an
    /// optional done text.
    /// </summary>
    private void ShowState(string? done = null) => DevicesUi.Show(_state,
        GuestScreenSetup.State(AvaloniaGuestScreen.IsShowing, _enabled.IsChecked == true, done));

    /// <summary>How a picture is shown in the list: 128 by 72 pixels (16:9).</summary>
    private const int ThumbnailWidth = 128, ThumbnailHeight = 72,
        ThumbnailGap = 14,
        // The text size of the page.
        FontSize = 16;
}
