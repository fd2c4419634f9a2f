/*
 * Loads general terminal settings into one dialog page, lets the user edit them and writes them
 * back through GeneralSettingsRules and the settings store. Each time the page is attached to the
 * visual tree it loads the settings, then builds the login-picture preview, then checks the till
 * clock, one after another. Most values travel as a single GeneralChoice to the rules object,
 * which loads and saves them, while the guest prompt and the kitchen note chips are read and
 * written directly as keys in the settings store. A shared _loading flag keeps the change handlers
 * from showing the mode-switch note while controls are being filled. Choosing or resetting the
 * login picture goes through GeneralLoginPicture and is blocked when the edition does not allow
 * it.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Licensing;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Till;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;
using Serilog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>
///     Терминалски поставки на еден екран: режим, екран за нарачки, работен ден, одјава, ДДВ,
///     заокружување, маси и нарачки, слика за најава и време на касата.
/// </summary>
public sealed class GeneralPage : PageDialog
{
    private readonly ITillDialogs _dialogs;
    private readonly GeneralSettingsRules _rules;
    private readonly ISettingsStore _settings;

    /// <summary>
    /// Starts as a dash and receives the rules' TillText once settings are loaded.
    /// </summary>
    private readonly TextBlock _till = SystemTabUi.Line("—", 15, Ui.Muted);
    private readonly ComboBox _vertical;
    private readonly ComboBox _screenMode;
    private readonly TimePicker _dayStart;
    private readonly NumericUpDown _logout;
    private readonly CheckBox _vatPayer;
    private readonly TextBlock _restart;
    private readonly TextBlock _now;
    private readonly TextBlock _clock;
    private readonly Tap _checkClock;
    /// <summary>
    /// Shared status line: saving and both picture actions report here, in red for failures and
    /// green otherwise.
    /// </summary>
    private readonly TextBlock _stateLine;
    private readonly CheckBox _animation;
    private readonly CheckBox _cashRounding;
    private readonly ComboBox _loginScreen;
    private readonly CheckBox _askGuests;
    private readonly TextBox _noteChips;
    private readonly Border _preview;
    private readonly Tap _choosePicture;
    private readonly Tap _ourPicture;
    /// <summary>
    /// Null when no EditionService is registered; in that case the login picture is never locked.
    /// </summary>
    private readonly EditionService? _edition;

    /// <summary>Додека се вчитуваат поставките, забелешката за промена на режимот не се прикажува.</summary>
    private bool _loading;

    public GeneralPage(IServiceProvider services, ITillDialogs dialogs) : base("Општи поставки", 960, 700)
    {
        _dialogs = dialogs;
        // GetRequiredService throws when a service is missing, so the page cannot be built without
        // these; BusinessDay, CashRounding and EditionService use GetService and may reach the
        // rules as null.
        _settings = services.GetRequiredService<ISettingsStore>();
        _edition = services.GetService<EditionService>();
        _rules = new GeneralSettingsRules(services.GetRequiredService<TerminalSettings>(),
            services.GetRequiredService<IDbBridge>(), services.GetRequiredService<IDocumentStore>(),
            services.GetRequiredService<TrustedClock>(), services.GetRequiredService<ClockSync>(),
            services.GetService<ZalmeVex.Core.Domain.BusinessDay>(), _settings, services.GetService<ZalmeVex.Core.Domain.CashRounding>(), _edition);

        _vertical = Combo("Ресторан", "Продавница");
        _screenMode = Combo("Допир", "Тастатура");
        _dayStart = new TimePicker { ClockIdentifier = "24HourClock", MinuteIncrement = 1, FontSize = 15, Height = 42 };
        // Whole seconds from 0 to 3600 in steps of 30; the hint beside it states that 0 turns
        // automatic logout off.
        _logout = new NumericUpDown { Minimum = 0, Maximum = 3600, Increment = 30, FormatString = "0", FontSize = 15, Width = 150, Height = 42, HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left };
        _vatPayer = SystemTabUi.Check("Даночен обврзник (ДДВ)");
        _restart = SystemTabUi.Line("Касата го менува режимот кога ќе се затвори Администрацијата.", 14, Ui.Brush("#E67E22"));
        _now = SystemTabUi.Line("—", 18);
        _clock = SystemTabUi.Line("—", 14);
        _checkClock = SystemTabUi.Button("Провери време", TapKind.Dark, 196, 46);
        _stateLine = SystemTabUi.Line(string.Empty, 15);
        _animation = SystemTabUi.Check("Анимација на најавата");
        _cashRounding = SystemTabUi.Check("Заокружување на цели денари");
        _loginScreen = Combo("Само најава", "Салата со масите");
        _askGuests = SystemTabUi.Check("Прашај за број на гости при отворање маса");
        // Return is not accepted, so chips are typed on one line and separated by semicolons.
        _noteChips = new TextBox { FontSize = 15, Height = 72, AcceptsReturn = false, TextWrapping = TextWrapping.Wrap };

        _preview = new Border { Width = 250, Height = 141, ClipToBounds = true, Background = Ui.Dark,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left };
        _choosePicture = SystemTabUi.Button("Избери…", TapKind.Dark, 250, 52);
        // Resets to the built-in login picture; its Enabled state is recalculated on every preview
        // refresh.
        _ourPicture = new Tap("Ресетирај на основно подесување", null, TapKind.Dark, null, 13.0) { Width = 250, Height = 52 };

        // The login-screen choice only applies to the restaurant mode (index 0), so it is disabled
        // for the shop.
        _vertical.SelectionChanged += (_, _) => { _loginScreen.IsEnabled = _vertical.SelectedIndex == 0; ShowSwitchNote(); };
        _screenMode.SelectionChanged += (_, _) => ShowSwitchNote();
        _dayStart.SelectedTimeChanged += (_, _) => ShowSwitchNote();
        // Each click starts an async handler; the buttons themselves are disabled while their work
        // runs where the handlers do so.
        _checkClock.Click += async (_, _) => await CheckClockAsync();
        _choosePicture.Click += async (_, _) => await ChoosePictureAsync();
        _ourPicture.Click += async (_, _) => await OurPictureAsync();

        global::Avalonia.Controls.StackPanel logout = new() { Orientation = global::Avalonia.Layout.Orientation.Horizontal, Spacing = 12 };
        logout.Children.Add(_logout);
        logout.Children.Add(SystemTabUi.Line("0 = без автоматска одјава", 14, Ui.Muted));

        DockPanel clockRow = new();
        // The button is docked right and added first, so the time text added last fills the
        // remaining width.
        DockPanel.SetDock(_checkClock, global::Avalonia.Controls.Dock.Right);
        clockRow.Children.Add(_checkClock);
        clockRow.Children.Add(_now);
        _restart.FontWeight = FontWeight.Bold;
        _stateLine.FontWeight = FontWeight.Bold;

        global::Avalonia.Controls.StackPanel left = new() { Spacing = 4 };
        left.Children.Add(_till);
        left.Children.Add(SystemTabUi.Field("Режим", _vertical));
        left.Children.Add(SystemTabUi.Field("Екран за нарачки", _screenMode));
        left.Children.Add(SystemTabUi.Field("Почеток на работен ден", _dayStart));
        left.Children.Add(SystemTabUi.Field("Автоматска одјава (сек.)", logout));
        left.Children.Add(_vatPayer);
        left.Children.Add(_cashRounding);
        left.Children.Add(SystemTabUi.Line("Дените не се во оптек — касата ја заокружува готовината на цели денари по фискалните правила. Исклучете само ако дените повторно се во употреба. Фискалната сметка секогаш е на точниот износ.", 13, Ui.Brush("#E67E22")));
        left.Children.Add(_restart);
        left.Children.Add(SystemTabUi.Heading("Маси и нарачки"));
        left.Children.Add(_askGuests);
        left.Children.Add(SystemTabUi.Field("Брзи белешки за кујната", _noteChips));
        left.Children.Add(SystemTabUi.Hint("Одделени со „;“ — на пр. „без лук; без мраз“. Празно: нашите.", 14));
        left.Children.Add(SystemTabUi.Heading("Време на касата"));
        left.Children.Add(clockRow);
        left.Children.Add(_clock);
        left.Children.Add(_stateLine);

        global::Avalonia.Controls.StackPanel picturePanel = new() { Spacing = 6, Width = 260, Margin = new global::Avalonia.Thickness(30, 0, 0, 0) };
        picturePanel.Children.Add(_animation);
        picturePanel.Children.Add(SystemTabUi.Line("Екран за најава", 15, Ui.Muted));
        _loginScreen.Width = 250;
        picturePanel.Children.Add(_loginScreen);
        picturePanel.Children.Add(SystemTabUi.Line("Слика за најава", 15, Ui.Muted));
        picturePanel.Children.Add(_preview);
        picturePanel.Children.Add(_choosePicture);
        picturePanel.Children.Add(_ourPicture);
        // PictureLocked is read once here, so the hint text is fixed when the page is built.
        picturePanel.Children.Add(SystemTabUi.Hint(PictureLocked ? "Достапно во платените изданија." : "PNG или JPG, до 5760×3240. Оди и во резервната копија."));

        DockPanel split = new() { Margin = new global::Avalonia.Thickness(0, 0, 14, 0) };
        // Same layout trick as the clock row: the picture column docks right and the settings
        // column fills the rest.
        DockPanel.SetDock(picturePanel, global::Avalonia.Controls.Dock.Right);
        split.Children.Add(picturePanel);
        split.Children.Add(left);

        Body = SystemTabUi.Scroll(split);
        AddButton("Зачувај", SaveAsync, TapKind.Green, 280);
        // Runs on every attach, in order: settings first, then the picture preview, then the clock
        // check.
        AttachedToVisualTree += async (_, _) => { await ShowSettingsAsync(); await ShowPictureAsync(); await CheckClockAsync(); };
    }

    /// <summary>
    /// Shared combo look; items are plain strings, so selection is by index, with 0 as the first
    /// label.
    /// </summary>
    private static ComboBox Combo(params string[] items) => new() { ItemsSource = items, FontSize = 15, MinHeight = 42, HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch };

    /// <summary>Избраниот режим: „Retail“ за продавница, инаку „Restaurant“.</summary>
    private string Vertical => _vertical.SelectedIndex == 1 ? "Retail" : "Restaurant";

    private async Task ShowSettingsAsync()
    {
        // The rules load happens before _loading is set, so only the control updates below are
        // covered by the flag.
        GeneralChoice choice = await _rules.LoadAsync();
        _loading = true;
        try
        {
            // Any stored value other than exactly "Retail" selects the restaurant entry.
            _vertical.SelectedIndex = string.Equals(choice.Vertical, "Retail", StringComparison.Ordinal) ? 1 : 0;
            // When the licence fixes a mode, the label of the slot that is currently selected is
            // replaced by the licensed name and the combo is locked.
            if (_rules.LicensedMode is { } licensed)
            {
                int keep = _vertical.SelectedIndex;
                // Swapping ItemsSource can drop the selection, so the index is saved before and
                // set again after.
                _vertical.ItemsSource = keep == 1 ? new[] { "Ресторан", licensed } : new[] { licensed, "Продавница" };
                _vertical.SelectedIndex = keep;
                _vertical.IsEnabled = false;
            }
            // Any value other than exactly "Keyboard" means touch mode.
            _screenMode.SelectedIndex = string.Equals(choice.ScreenMode, "Keyboard", StringComparison.Ordinal) ? 1 : 0;
            _dayStart.SelectedTime = choice.DayStart.ToTimeSpan();
            _logout.Value = choice.AutoLogoutSeconds;
            _vatPayer.IsChecked = choice.IsVatPayer;
            _till.Text = _rules.TillText;
            _loginScreen.SelectedIndex = choice.LoginRoom ? 1 : 0;
            // Mirrors the mode handler, because selection events are the only other place that
            // toggles this.
            _loginScreen.IsEnabled = _vertical.SelectedIndex == 0;
            _animation.IsChecked = choice.LoginAnimation;
            _cashRounding.IsChecked = choice.CashWholeDenars;
            // A missing key gives null, which is not "0", so asking for guests is on unless it was
            // explicitly stored as off.
            _askGuests.IsChecked = await _settings.GetAsync("tables.ask_guests") != "0";
            // Stored chips are parsed and shown with "; " so the user edits a readable list.
            _noteChips.Text = string.Join("; ", NoteChips.Parse(await _settings.GetAsync("order.note_chips")));
        }
        finally { _loading = false; }
        // Called once after the flag is cleared so the note reflects the loaded state rather than
        // intermediate selections.
        ShowSwitchNote();
    }

    /// <summary>Меѓузбор, режимот уште не е префрлен: дури тогаш стои забелешката.</summary>
    private void ShowSwitchNote() => _restart.IsVisible = !_loading && _rules.Switches(Vertical);

    private async Task SaveAsync()
    {
        // A missing time falls back to midnight and a missing logout value to 0; the cast to int
        // drops any fraction.
        GeneralSaved? saved = await _rules.SaveAsync(this, _dialogs, new GeneralChoice(Vertical,
            _screenMode.SelectedIndex == 1 ? "Keyboard" : "Touch", TimeOnly.FromTimeSpan(_dayStart.SelectedTime ?? TimeSpan.Zero),
            (int)(_logout.Value ?? 0), _vatPayer.IsChecked == true, _loginScreen.SelectedIndex == 1, _animation.IsChecked == true,
            _cashRounding.IsChecked == true));
        // A null result ends the save without writing the guest and chip keys below.
        if (saved is null) return;
        await _settings.SetAsync("tables.ask_guests", _askGuests.IsChecked == true ? "1" : "0");
        IReadOnlyList<string> chips = NoteChips.Parse(_noteChips.Text);
        // When the parsed chips join to exactly the built-in list, an empty string is stored
        // instead, matching the hint that an empty field means the built-in chips.
        await _settings.SetAsync("order.note_chips", string.Join(";", chips) == "без лук;без кромид;без лути;без шеќер;без мраз;со лимон;добро печено;средно печено;без глутен;за носење" ? string.Empty : string.Join(";", chips));
        // The guest and chip keys are already written at this point; a bad result only keeps the
        // dialog open with the message in red.
        if (saved.Bad) { Show(saved.Message, saved.Bad); return; }
        _dialogs.Toast(this, saved.Message);
        Close("ok");
    }

    private async Task CheckClockAsync()
    {
        // Disabled for the duration of the check; finally re-enables it even when the rules call
        // throws.
        _checkClock.Enabled = false;
        _clock.Text = "Се проверува времето…";
        _clock.Foreground = Ui.Ink;
        try
        {
            GeneralClock clock = await _rules.CheckClockAsync();
            _clock.Text = clock.Text;
            _clock.Foreground = clock.NeedsAttention ? Ui.Red : Ui.Green;
            // Invariant culture keeps the day.month.year 24-hour layout independent of the system
            // locale.
            _now.Text = clock.Now.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
        }
        finally { _checkClock.Enabled = true; }
    }

    private void Show(string message, bool bad)
    {
        _stateLine.Text = message;
        _stateLine.Foreground = bad ? Ui.Red : Ui.Green;
    }

    /// <summary>
    ///     Мал преглед на екранот за најава со избраната или основната слика, како што ќе го
    ///     види вработениот.
    /// </summary>
    private async Task ShowPictureAsync()
    {
        // When no picture comes back, the built-in login backdrop is drawn instead.
        Bitmap? picture = await GeneralLoginPicture.ReadAsync(_settings);
        Grid stack = new();
        if (picture is not null)
        {
            stack.Children.Add(new Image { Source = picture, Stretch = Stretch.UniformToFill });
            // A translucent black layer dims a custom picture.
            stack.Children.Add(new Border { Background = new SolidColorBrush(Color.FromArgb(110, 0, 0, 0)) });
        }
        else
        {
            stack.Children.Add(new LoginBackdrop());
        }

        // A centered white rounded box is drawn over either background in the same way.
        stack.Children.Add(new Border
        {
            Width = 79.06295754026354, Height = 125.69142857142857, Background = new SolidColorBrush(Color.FromArgb(235, 255, 255, 255)),
            CornerRadius = new global::Avalonia.CornerRadius(3), HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
        });
        _preview.Child = stack;
        // The reset button is enabled only when the edition allows pictures and a custom picture
        // is stored.
        _choosePicture.Enabled = !PictureLocked;
        _ourPicture.Enabled = !PictureLocked && await GeneralLoginPicture.HasAsync(_settings);
    }

    /// <summary>Сопствена слика за најава е достапна само во платените изданија.</summary>
    private bool PictureLocked => _edition is not null && !_edition.Allows(Feature.LoginPicture);

    private async Task ChoosePictureAsync()
    {
        // Null means the user cancelled; the choice is disposed when the method leaves.
        await using FileChoice? choice = await FileChooser.OpenFileAsync("Слика за најава", FileKind.StillPictures, FileChooser.PicturePlaces);
        if (choice is null) return;
        try
        {
            // Re-enabled indirectly: the finally block rebuilds the preview, which sets Enabled
            // again from PictureLocked.
            _choosePicture.Enabled = false;
            // The file is opened read-only and disposed after GeneralLoginPicture.SaveAsync has
            // read it.
            await using FileStream picture = File.OpenRead(choice.Path);
            await GeneralLoginPicture.SaveAsync(_settings, picture);
            Show("Сликата е зачувана. Се гледа на следната најава.", false);
        }
        catch (InvalidOperationException ex) { Show(ex.Message, true); }
        catch (Exception ex) { Log.Warning(ex, "Login picture {Path} not taken", choice.Path); Show("Сликата не е зачувана: " + ex.Message, true); }
        finally { await ShowPictureAsync(); }
    }

    private async Task OurPictureAsync()
    {
        // After the custom picture is removed, the preview refresh shows the built-in backdrop
        // again.
        await GeneralLoginPicture.RemoveAsync(_settings);
        Show("Вратена е нашата слика.", false);
        await ShowPictureAsync();
    }
}
