/*
 * Runs the till's setup as a multi-page Avalonia dialog, either for the whole first-run sequence
 * or, in device-only mode, for the fiscal device page alone. The constructor builds every page and
 * control up front. The Pages property then decides which pages make up the sequence from three
 * inputs: device-only mode, the presence of a client configuration and the mode combo. Show
 * renders one page by index and refreshes that page's contents. NextAsync saves the current page's
 * answers through SetupWizardSteps before moving on, so settings are stored page by page rather
 * than all at the end. The user, group, product and room pages all edit one plan object, which
 * FinishAsync hands over from the last page; the dialog result is "ok" from FinishAsync or from
 * the device page in device-only mode, and null when pairing or restoring closes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Devices.Fiscal;
using ZalmeVex.Printing;
using ZalmeVex.Till;
using ZalmeVex.Web.Till;

namespace ZalmeVex.Avalonia.Dialogs;

/// <summary>
/// The till's setup wizard: at first run (<see cref="EnsureSetUpAsync"/>, only when
/// <see cref="SetupWizardSteps.NeedAsync"/> says something is missing) and from the menu
/// for the fiscal device alone (<see cref="ChangeDeviceAsync"/>).
/// </summary>
public sealed class SetupWizardDialog : Dialog<string>
{
    /// <summary>
    /// Kept so that services are resolved at the step that needs them, for example the terminal
    /// settings and database bridge in NextAsync or the dialogs service in OpenEntryAsync.
    /// </summary>
    private readonly System.IServiceProvider _services;
    private readonly ISettingsStore _settings;
    // Present when this till is a second one joining a master; the wizard then shows the
    // fiscal device, the printer and the end, and nothing else.
    private readonly ClientConfig? _client;
    // "Promeni opredelen uredi": the fiscal device only, saved straight away.
    private readonly bool _deviceOnly;
    /// <summary>
    /// An index into whatever Pages returns at that moment, not a fixed page identity; because
    /// Pages changes length with the mode combo, the same index can name another page after that
    /// choice changes, and Show clamps it.
    /// </summary>
    private int _page;
    private readonly TextBlock _title;
    private readonly TextBlock _step;
    private readonly ScrollViewer _body;
    private readonly TextBlock _message;
    private readonly Tap _back;
    private readonly Tap _next;
    // Main or second till; a second one finds the master and enters its code.
    private readonly StackPanel _rolePage;
    private readonly RadioButton _master;
    private readonly RadioButton _second;
    private readonly Grid _pairPanel;
    private readonly ComboBox _found;
    private readonly Tap _search;
    private readonly TextBox _address;
    private readonly TextBox _code;
    private readonly TextBox _tillName;
    private readonly Tap _restore;
    /// <summary>
    /// Discovered masters in the same order as the entries of _found, so a combo index maps
    /// straight to an entry here; when nothing was found the combo holds one placeholder string and
    /// this list is empty.
    /// </summary>
    private IReadOnlyList<FoundMaster> _masters;
    /// <summary>
    /// Stops a second discovery from starting while one is still awaiting.
    /// </summary>
    private bool _searching;
    // Free, standalone or Stratus.
    private readonly StackPanel _licencePage;
    private readonly RadioButton _free;
    private readonly RadioButton _standalone;
    private readonly RadioButton _stratus;
    private readonly TextBlock _demoHint;
    private readonly TextBlock _standaloneHint;
    private readonly TextBlock _stratusHint;
    private readonly Tap _desktopLicenceButton;
    private readonly Tap _stratusButton;
    // The till's way of working.
    private readonly StackPanel _terminalPage;
    private readonly ComboBox _vertical;
    private readonly ComboBox _screenMode;
    private readonly TimePicker _dayStart;
    private readonly CheckBox _vatPayer;
    private readonly CheckBox _unattended;
    private readonly StackPanel _devicePage;
    private readonly ComboBox _kind;
    private readonly TextBlock _portLabel;
    private readonly ComboBox _serialPort;
    private readonly TextBox _tcpAddress;
    private readonly TextBlock _baudLabel;
    private readonly ComboBox _baud;
    private readonly TextBlock _modelLabel;
    private readonly ComboBox _model;
    private readonly Tap _probe;
    private readonly Tap _find;
    private readonly TextBlock _deviceResult;
    // The rows that belong to one device kind, so choosing "No fiscal device" takes the
    // whole block away.
    private readonly List<Control> _portRow;
    private readonly List<Control> _baudRow;
    private readonly List<Control> _modelRow;
    // One POS printer for the slips; none is allowed.
    private readonly StackPanel _printerPage;
    private readonly ComboBox _printer;
    /// <summary>
    /// The printer combo has a "none" entry at index 0, so printer i of this list sits at combo
    /// index i + 1.
    /// </summary>
    private IReadOnlyList<SlipPrinterTarget> _printers;
    private readonly StackPanel _donePage;
    private readonly TextBlock _summary;
    // Escape closes the dialog (the picture pass).
    private bool _escapeLeaves;
    /// <summary>
    /// Serial port from the saved settings or from FindAsync; ShowDeviceKind puts it at the top of
    /// the port list when the port is not present right now and selects it.
    /// </summary>
    private string? _savedSerial;
    /// <summary>
    /// The DeviceSettings string for which the last probe or port search succeeded, or null;
    /// comparing it with the current DeviceSettings is what decides whether the device page lets
    /// the user go on.
    /// </summary>
    private string? _answeredOn;
    /// <summary>
    /// Set while an awaited step runs; ShowNext reads it to disable Next, Busy disables Back with
    /// it, and NextAsync returns at once while it is true.
    /// </summary>
    private bool _busy;
    // The first-run POS configuration: administrator, users, product groups,
    // pre-configured products and tables. A second till joins the master's account,
    // so these pages do not exist in that mode.
    private QuickSetupPlan? _plan;
    private readonly StackPanel _usersPage;
    private readonly TextBox _adminName;
    private readonly TextBox _adminPin;
    private readonly StackPanel _userList;
    private readonly TextBox _userName;
    private readonly TextBox _userPin;
    private readonly CheckBox _userSupervisor;
    private readonly StackPanel _groupsPage;
    private readonly TextBox _groupName;
    private readonly WrapPanel _groupList;
    private readonly StackPanel _productsPage;
    private readonly WrapPanel _sampleList;
    private readonly TextBlock _tickedText;
    private readonly StackPanel _floorPage;
    private readonly StackPanel _roomList;
    /// <summary>
    /// True while ShowSamples rebuilds the sample rows or reverts a refused tick, so the price and
    /// tick handlers, which also fire on programmatic changes, do not write those changes into the
    /// plan.
    /// </summary>
    private bool _showingSamples;

    /// <summary>
    /// Private: instances come only from EnsureSetUpAsync, ChangeDeviceAsync and ForPictures. All
    /// readonly controls are created first because the Build methods and Pages use them, and each
    /// Build method only adds children to the page it owns.
    /// </summary>
    private SetupWizardDialog(System.IServiceProvider services, bool deviceOnly)
        : base(820)
    {
        _services = services;
        // The settings store is required and GetRequiredService throws when it is not registered,
        // whereas the till options are optional, so a missing TillOptions simply leaves _client
        // null and the till counts as a main one.
        _settings = services.GetRequiredService<ISettingsStore>();
        _client = services.GetService<TillOptions>()?.Client;
        _deviceOnly = deviceOnly;
        Padding = new Thickness(28, 22, 28, 20);

        _title = new TextBlock
        {
            Text = "Поставување на касата", FontSize = 24, FontWeight = FontWeight.Bold,
            Foreground = Ui.Ink,
        };
        _step = new TextBlock { FontSize = 14, Foreground = Ui.Muted };
        // A fixed body height keeps the dialog the same size on every page; longer pages scroll
        // inside it.
        _body = new ScrollViewer { Height = 380 };
        _message = new TextBlock
        {
            FontSize = 14, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _back = new Tap("Назад", null, TapKind.Plain, null, 16) { Width = 150, Height = 56 };
        _next = new Tap("Следно", null, TapKind.Primary, null, 16) { Width = 230, Height = 56 };

        _rolePage = Page("Каква е оваа каса?");
        // Both role radios share the group "role", so checking one unchecks the other; the
        // main-till radio starts checked.
        _master = Radio("Главна каса — единствена, или првата во локалот. Ја држи базата, кујната и телефоните.",
            "role", true);
        _second = Radio("Дополнителна каса — втора, трета… се поврзува со главната каса во истата мрежа. " +
            "Ги гледа истите маси и сметки.", "role");
        _pairPanel = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("200,*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto"),
            IsVisible = false, Margin = new Thickness(0, 6, 0, 0),
        };
        _found = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, FontSize = 15, Height = 44 };
        _search = new Tap("Барај повторно", null, TapKind.Plain, null, 15)
        {
            Width = 170, Height = 44, Margin = new Thickness(10, 0, 0, 0),
        };
        _address = Box();
        // The pairing code box accepts at most seven characters; the code itself is checked by
        // SetupWizardSteps.PairAsync.
        _code = new TextBox
        {
            FontSize = 20, FontWeight = FontWeight.Bold, Width = 200, Height = 44, MaxLength = 7,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalContentAlignment = VerticalAlignment.Center,
        };
        _tillName = new TextBox
        {
            Text = "Каса 2", FontSize = 16, Width = 200, Height = 40, MaxLength = 40,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalContentAlignment = VerticalAlignment.Center,
        };
        _restore = new Tap("Врати од резервна копија…", null, TapKind.Plain, null, 15)
        {
            Width = 300, Height = 52, HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 14, 0, 0),
        };
        _masters = Array.Empty<FoundMaster>();

        _licencePage = Page("Која верзија ја користите?");
        // The three licence radios share the group "licence", with the free one checked at start.
        _free = Radio("Бесплатна верзија — без Stratus", "licence", true);
        _standalone = Radio("Самостојна — купена лиценца за galreRo, без Stratus", "licence");
        _stratus = Radio("Stratus — со клуч за активација", "licence");
        // The trial hint takes its product limit from TrialPolicy.Default.ProductLimit, so the
        // wording follows that policy value rather than a number typed into the text.
        _demoHint = Hint("До " + ZalmeVex.Core.Application.TrialPolicy.Default.ProductLimit +
            " артикли, една каса. Корисниците, артиклите и масите ги внесувате во следните чекори.\n" +
            "Подоцна станува „Самостојна“ со внесување купена лиценца, во Администрација → Систем → Лиценца.");
        _standaloneHint = Hint("Сè е на касата, без ограничување на артикли. Внесете ја лиценцата што ја добивте од нас.\n" +
            "(Ако работите со надворешен систем (ERP), поврзувањето е по инсталацијата, во Администрација → Систем → Надворешен систем.)");
        _stratusHint = Hint("Артиклите, цените и корисниците доаѓаат од Stratus, а сметките одат таму.\nКлучот е во Stratus, во „Продажни места“.");
        _desktopLicenceButton = new Tap("Внеси лиценца за galreRo…", null, TapKind.Primary, null, 15)
        {
            Width = 280, Height = 52, HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(26, 0, 0, 8),
        };
        _stratusButton = new Tap("Внеси клуч и активирај", null, TapKind.Primary, null, 15)
        {
            Width = 280, Height = 52, HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(26, 0, 0, 0),
        };

        _terminalPage = Page("Во што ќе се користи оваа каса?");
        _vertical = Choices("Ресторан", "Продавница");
        _screenMode = Choices("Допир", "Тастатура");
        // Day start defaults to five in the morning in 24-hour form; NextAsync falls back to the
        // same five hours when the picker has no selected time.
        _dayStart = new TimePicker { ClockIdentifier = "24HourClock", SelectedTime = TimeSpan.FromHours(5),
            FontSize = 15 };
        _vatPayer = new CheckBox { Content = "Фирмата е даночен обврзник (ДДВ)", IsChecked = true, FontSize = 16 };
        _unattended = new CheckBox
        {
            Content = new TextBlock
            {
                Text = "Дозволи Примерсофт да се поврзе за поддршка и кога никој не е на касата",
                TextWrapping = TextWrapping.Wrap,
            },
            IsChecked = true, FontSize = 16,
        };

        _devicePage = Page("Фискален апарат");
        // The order of these three items must match SetupWizardSteps.DeviceKinds, because
        // DeviceKind indexes that array by SelectedIndex and LoadDeviceAsync maps "serial" to 0,
        // "tcp" to 1 and anything else to 2.
        _kind = Choices("Сериска порта (COM)", "Мрежа (TCP)", "Без фискален апарат");
        _portLabel = Label("Порта");
        _serialPort = new ComboBox { Width = 280, Height = 40, FontSize = 15 };
        _tcpAddress = new TextBox { Width = 280, Height = 40, FontSize = 15, VerticalContentAlignment = VerticalAlignment.Center };
        _baudLabel = Label("Брзина");
        _baud = new ComboBox { Width = 140, Height = 40, FontSize = 15 };
        _modelLabel = Label("Модел");
        _model = new ComboBox { Width = 280, Height = 40, FontSize = 15 };
        _probe = new Tap("Провери го фискалниот апарат", null, TapKind.Primary, null, 15) { Width = 300, Height = 50 };
        _find = new Tap("Најди порта", null, TapKind.Plain, null, 15) { Width = 180, Height = 50 };
        _deviceResult = new TextBlock { FontSize = 15, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap };
        // Filled by BuildDevice with the label and control of each row, so ShowDeviceKind can hide
        // a row as a whole.
        _portRow = new List<Control>();
        _baudRow = new List<Control>();
        _modelRow = new List<Control>();

        _printerPage = Page("Печатач на маркери (POS принтер)");
        _printer = new ComboBox { Width = 460, Height = 40, FontSize = 15 };
        // Starts empty; ShowPrinters fills it the first time the printer page is shown.
        _printers = Array.Empty<SlipPrinterTarget>();

        _donePage = Page("Готово");
        _summary = new TextBlock { FontSize = 17, Foreground = Ui.Ink, LineHeight = 28, TextWrapping = TextWrapping.Wrap };

        _usersPage = Page("Корисници");
        _adminName = new TextBox { MaxLength = 40, FontSize = 16, Width = 260, Height = 44, VerticalContentAlignment = VerticalAlignment.Center };
        _adminPin = new TextBox { MaxLength = 4, FontSize = 20, Width = 110, Height = 44, VerticalContentAlignment = VerticalAlignment.Center };
        _userList = new StackPanel { Spacing = 6 };
        _userName = new TextBox { MaxLength = 40, FontSize = 16, Width = 240, Height = 56, Watermark = "Име", VerticalContentAlignment = VerticalAlignment.Center };
        _userPin = new TextBox { MaxLength = 4, FontSize = 20, Width = 110, Height = 56, Watermark = "ПИН", VerticalContentAlignment = VerticalAlignment.Center };
        _userSupervisor = new CheckBox { Content = "Супервизор", FontSize = 16, VerticalAlignment = VerticalAlignment.Center };

        _groupsPage = Page("Групи на артикли");
        _groupName = new TextBox { MaxLength = 40, FontSize = 16, Width = 360, Height = 56, Watermark = "Назив на групата", VerticalContentAlignment = VerticalAlignment.Center };
        _groupList = new WrapPanel { Orientation = Orientation.Horizontal };

        _productsPage = Page("Артикли");
        _sampleList = new WrapPanel { Orientation = Orientation.Horizontal };
        _tickedText = new TextBlock { FontSize = 15, FontWeight = FontWeight.Bold, Foreground = Ui.Ink };

        _floorPage = Page("Сали и маси");
        _roomList = new StackPanel { Spacing = 8 };

        // Each Build method appends to its own page below the heading that Page already added, so
        // the order of these calls does not affect any page's layout.
        BuildRole();
        BuildLicence();
        BuildTerminal();
        BuildDevice();
        BuildPrinter();
        BuildQuickSetup();

        _donePage.Children.Add(_summary);

        var head = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 0, 14) };
        head.Children.Add(_title);
        head.Children.Add(_step);
        var foot = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        buttons.Children.Add(_back);
        buttons.Children.Add(_next);
        DockPanel.SetDock(buttons, Dock.Right);
        foot.Children.Add(buttons);
        foot.Children.Add(_message);

        // Head and foot are docked first and the body is added last, so with the DockPanel's
        // default last-child fill the scrolling body takes the space left between them.
        var layout = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        DockPanel.SetDock(foot, Dock.Bottom);
        layout.Children.Add(head);
        layout.Children.Add(foot);
        layout.Children.Add(_body);
        Child = layout;

        // Show clamps the index, so even a click at index 0 would stay on the first page; Back is
        // hidden there anyway.
        _back.Click += (_, _) => Show(_page - 1);
        // Next does not simply advance: NextAsync first saves or checks the current page and may
        // close the dialog instead.
        _next.Click += async (_, _) => await NextAsync();

        if (deviceOnly) _title.Text = "Фискален апарат";

        // The first page is shown only once the dialog is attached; in device-only mode the saved
        // device settings are loaded first so that the first render already shows them.
        AttachedToVisualTree += async (_, _) =>
        {
            if (_deviceOnly) await LoadDeviceAsync();
            Show(0);
        };
    }

    /// <summary>
    /// Runs the wizard when a till starts with something not set up. Returns true when
    /// nothing was needed or the wizard ended, false when it was closed otherwise.
    /// </summary>
    public static async Task<bool> EnsureSetUpAsync(System.IServiceProvider services)
    {
        // Decides from SetupWizardSteps.NeedAsync whether any wizard is needed, then shows one;
        // the return value is true only for "nothing needed" or an "ok" result.
        ArgumentNullException.ThrowIfNull(services);
        // A second till is one with a client configuration.
        var client = services.GetService<TillOptions>()?.Client is not null;
        var need = await SetupWizardSteps.NeedAsync(services, client);
        if (need == SetupNeed.None) return true;
        // The licence-only case opens the same full wizard; the only difference from a fresh
        // install is that no quick-start window follows an "ok".
        if (need == SetupNeed.LicenceOnly)
            return await DialogLayer.Current!.ShowAsync(new SetupWizardDialog(services, false)) == "ok";

        // A fresh install ends on the quick-start window.
        var wizard = await DialogLayer.Current!.ShowAsync(new SetupWizardDialog(services, false));
        var done = wizard == "ok";
        if (done) await ManualPage.ShowQuickStartAsync();
        return done;
    }

    /// <summary>"Promeni opredelen uredi": changes only the fiscal device.</summary>
    public static async Task<bool> ChangeDeviceAsync(System.IServiceProvider services)
        => await DialogLayer.Current!.ShowAsync(new SetupWizardDialog(services, true)) == "ok";

    /// <summary>The wizard opened at a given page, for the screen-capture pass.</summary>
    internal static SetupWizardDialog ForPictures(System.IServiceProvider services, int page)
    {
        // The escape flag is set through the initializer because it is a mutable private field of
        // this class.
        var wizard = new SetupWizardDialog(services, false) { _escapeLeaves = true };
        // The constructor already subscribed a handler that calls Show(0); handlers run in
        // subscription order and, outside device-only mode, that one does not await first, so this
        // later Show(page) wins and its out-of-range values are clamped.
        wizard.AttachedToVisualTree += (_, _) => wizard.Show(page);
        return wizard;
    }

    /// <summary>The picture pass's second transaction: choosing a second till.</summary>
    internal void ChooseSecondTillForPictures()
        => _second.IsChecked = true;

    /// <summary>
    /// True when a client configuration was found at construction; it fixes the three-page sequence
    /// and removes the plan from the finish and summary.
    /// </summary>
    private bool IsClient => _client is not null;
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, Escape in first-run mode makes the expression true
    /// before base.OnKey is called, so the key is consumed; other keys, and Escape in the other two
    /// modes, go to the base handler.
    /// </summary>
    public override bool OnKey(global::Avalonia.Input.Key key,
        global::Avalonia.Input.KeyModifiers modifiers = global::Avalonia.Input.KeyModifiers.None) =>
        // Escape does not leave the first-run wizard; the device-only dialog and the
        // picture pass may be closed with it.
        key == global::Avalonia.Input.Key.Escape && !_deviceOnly && !_escapeLeaves
        || base.OnKey(key, modifiers);

    // A second till keeps its questions on the master: it chooses none of them.
    private bool IsFree => _free.IsChecked == true && !IsClient;
    /// <summary>
    /// Standalone only counts on a main till; for a client it is false whatever the radio shows.
    /// </summary>
    private bool IsStandalone => _standalone.IsChecked == true && !IsClient;

    // A second till gets only its device, its printer and the end; a shop has no
    // tables page.
    private Control[] Pages
    {
        get
        {
            if (_deviceOnly) return new Control[] { _devicePage };
            if (IsClient) return new Control[] { _devicePage, _printerPage, _donePage };
            if (_vertical.SelectedIndex != 1)
                return new Control[]
                {
                    _rolePage, _licencePage, _terminalPage, _devicePage, _printerPage,
                    _usersPage, _groupsPage, _productsPage, _floorPage, _donePage,
                };
            return new Control[]
            {
                _rolePage, _licencePage, _terminalPage, _devicePage, _printerPage,
                _usersPage, _groupsPage, _productsPage, _donePage,
            };
        }
    }

    private void Show(int page)
    {
        // Clamping keeps Back on page 0 at 0 and turns an index past the end into the last page,
        // for example Show(10) on a nine-page shop sequence becomes index 8.
        _page = Math.Clamp(page, 0, Pages.Length - 1);
        var current = Pages[_page];
        _body.Content = current;
        // Shown one-based: index 0 of a ten-page sequence reads as step 1 of 10; device-only mode
        // hides it.
        _step.Text = $"Чекор {_page + 1} од {Pages.Length}";
        _step.IsVisible = !_deviceOnly;
        _back.IsVisible = _page > 0;
        // The Next label is chosen in order: save in device-only mode, finish on the last page,
        // connect-and-continue on the role page when a second till is chosen, and next otherwise.
        _next.Label = _deviceOnly
            ? "Зачувај"
            : _page == Pages.Length - 1
                ? "Заврши"
                : ReferenceEquals(current, _rolePage) && _second.IsChecked == true ? "Поврзи и продолжи" : "Следно";
        // Each page refreshes its own contents when shown, so controls that depend on earlier
        // answers, such as the port list or the plan, are up to date.
        if (ReferenceEquals(current, _licencePage)) ShowLicence();
        if (ReferenceEquals(current, _devicePage)) ShowDeviceKind();
        if (ReferenceEquals(current, _printerPage)) ShowPrinters();
        if (IsQuickSetupPage(current)) ShowQuickSetup(current);
        // The summary is rebuilt on every visit to the last page from the answers as they stand,
        // and device-only mode has none.
        if (_page == Pages.Length - 1 && !_deviceOnly) ShowSummary();
        // Any message from the previous page is cleared on each page change.
        Message(string.Empty, false);
        // Called last so that the Next button's state reflects the page just shown, including the
        // hold on the device page.
        ShowNext();
    }

    private void BuildRole()
    {
        // Puts a caption in column 0 and its control in column 1 of the same row of the pairing
        // grid.
        void Row(int row, string label, Control box)
        {
            var caption = Label(label);
            Grid.SetRow(caption, row); Grid.SetRow(box, row); Grid.SetColumn(box, 1);
            _pairPanel.Children.Add(caption);
            _pairPanel.Children.Add(box);
        }
        _rolePage.Children.Add(_master);
        _rolePage.Children.Add(_second);
        Row(0, "Пронајдени во мрежата", _found);
        // The search button sits in the third column of the first row, beside the list of found
        // masters.
        Grid.SetRow(_search, 0); Grid.SetColumn(_search, 2);
        _pairPanel.Children.Add(_search);
        Row(1, "или адреса", _address);
        // The address row has no button, so its box spans both remaining columns.
        Grid.SetColumnSpan(_address, 2);
        Row(2, "Код од главната каса", _code);
        Row(3, "Име на оваа каса", _tillName);
        var note = Hint("Секоја дополнителна каса има свој фискален апарат и свој печатач за слипови (следните чекори); кујната, станиците и екраните се на главната.\nКодот е на главната каса: Администрација → Уреди → „Додај каса“.");
        Grid.SetRow(note, 4); Grid.SetColumnSpan(note, 3);
        _pairPanel.Children.Add(note);
        // Controls without a margin get four pixels above and below; the search button keeps its
        // own left margin because it is not the default.
        foreach (var control in _pairPanel.Children)
            control.Margin = control.Margin == default ? new Thickness(0, 4) : control.Margin;
        _rolePage.Children.Add(_pairPanel);
        _rolePage.Children.Add(_restore);

        // Changing the role redraws the page, so the pairing panel, the restore button and the
        // Next label follow the choice.
        _second.IsCheckedChanged += async (_, _) => await ShowRoleAsync();
        _search.Click += async (_, _) => await SearchAsync();
        // Restore from a backup; offered only for a main till.
        _restore.Click += async (_, _) =>
        {
            // After a successful restore the dialog closes with null rather than "ok" and the till
            // restarts; a refused or cancelled restore leaves the wizard as it was.
            if (await Admin.BackupEntry.RestoreAsync(
                    _services.GetRequiredService<ZalmeVex.Till.ITillDialogs>()))
            { Close(null); TillRestart.Restart(); }
        };
    }

    private async Task ShowRoleAsync()
    {
        // The same page is shown again only to update the Next label and Back button for the new
        // role.
        var second = _second.IsChecked == true;
        _pairPanel.IsVisible = second;
        _restore.IsVisible = !second;
        Show(_page);
        // Discovery starts by itself only when nothing is listed yet; after a search the combo
        // always holds at least a placeholder, so a repeat search needs the search button.
        if (second && _masters.Count == 0 && _found.ItemCount == 0) await SearchAsync();
    }

    private async Task SearchAsync()
    {
        // A click during a running search does nothing rather than starting a second one.
        if (_searching) return;
        _searching = true;
        _search.Enabled = false;
        // The placeholder is selected at once so the combo does not look empty while awaiting.
        _found.ItemsSource = new[] { "Се бара…" };
        _found.SelectedIndex = 0;
        try
        {
            _masters = await TillDiscovery.FindAsync();
            _found.ItemsSource = _masters.Count == 0
                ? new[] { "Нема пронајдена главна каса — внесете адреса" }
                : _masters.Select(m => m.Name + " (" + new Uri(m.Address).Host + ")").ToArray();
            _found.SelectedIndex = 0;
        }
        catch (Exception ex) when (ex is System.Net.Sockets.SocketException or InvalidOperationException)
        {
            // Searching for a machine that is not there is not an error: type its
            // address instead. The failed request is kept in the log anyway.
            _masters = Array.Empty<FoundMaster>();
            _found.ItemsSource = new[] { "Барањето не успеа — внесете адреса" };
            _found.SelectedIndex = 0;
            Serilog.Log.Warning(ex, "Master discovery failed");
        }
        finally { _searching = false; _search.Enabled = true; }
    }

    private async Task PairAsync()
    {
        // A selected master is used only when the index falls inside _masters; with a placeholder
        // selected _masters is empty, so the choice is null and pairing depends on the typed
        // address.
        var choice = _found.SelectedIndex >= 0 && _found.SelectedIndex < _masters.Count
            ? _masters[_found.SelectedIndex].Address : null;
        Busy(true, "Се поврзува со главната каса…");
        try
        {
            // Both the typed address and the chosen master are passed; SetupWizardSteps.PairAsync
            // returns an error text or null, and the page stays put while it shows that text.
            var error = await SetupWizardSteps.PairAsync(_address.Text ?? string.Empty, choice,
                _code.Text ?? string.Empty, _tillName.Text ?? string.Empty,
                SecretProtector.ForThisMachine());
            if (error != null) { Message(error, true); return; }
            // Restart as a second till against the master.
            Serilog.Log.Information("Paired as a second till; restarting");
            // On success the dialog closes with null, not "ok", and the till restarts as a second
            // one.
            Close(null);
            TillRestart.Restart();
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        { Message(ex.Message, true); }
        finally { Busy(false, string.Empty); }
    }

    private void BuildLicence()
    {
        // One indent for all three hints lines them up with the radio texts above them.
        _demoHint.Margin = _standaloneHint.Margin = _stratusHint.Margin = new Thickness(26, 0, 0, 8);
        _licencePage.Children.Add(_free);
        _licencePage.Children.Add(_demoHint);
        _licencePage.Children.Add(_standalone);
        _licencePage.Children.Add(_standaloneHint);
        _licencePage.Children.Add(_desktopLicenceButton);
        _licencePage.Children.Add(_stratus);
        _licencePage.Children.Add(_stratusHint);
        _licencePage.Children.Add(_stratusButton);

        // Only two radios subscribe: checking the third unchecks one of these two in the shared
        // group, which raises their event, so ShowLicence still runs.
        _free.IsCheckedChanged += (_, _) => ShowLicence();
        _standalone.IsCheckedChanged += (_, _) => ShowLicence();
        _stratusButton.Click += async (_, _) => await OpenEntryAsync("stratus", "Stratus");
        _desktopLicenceButton.Click += async (_, _) => await OpenEntryAsync("licence", "Лиценца");
    }

    private void ShowLicence()
    {
        // The licence-entry button appears only for standalone on a main till, the activation
        // button only while the third radio is checked.
        _desktopLicenceButton.IsVisible = IsStandalone;
        _stratusButton.IsVisible = _stratus.IsChecked == true;
    }

    /// <summary>Opens the admin entry with this key, or says it is not there yet.</summary>
    private async Task OpenEntryAsync(string key, string name)
    {
        // Scans every type of this assembly on each click for the first static method, public or
        // not, carrying AdminEntryAttribute with this key.
        var entry =
            typeof(SetupWizardDialog).Assembly.GetTypes()
                .SelectMany(t => t.GetMethods(
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static))
                .FirstOrDefault(m => m.GetCustomAttribute<ZalmeVex.Avalonia.Screens.AdminEntryAttribute>()?.Key == key);
        var dialogs = _services.GetRequiredService<ITillDialogs>();
        // The entry is called with one AdminContext for a setup user with id 0; when no method
        // matches or its result is not a Task, the user is told that this entry is not available
        // yet.
        if (entry?.Invoke(null, new object[]
            {
                new ZalmeVex.Avalonia.Screens.AdminContext(
                    _services, new ZalmeVex.Core.Ports.UserInfo(0, "setup", "Поставување", true, true), dialogs),
            }) is Task open)
            await open;
        else await dialogs.InformAsync(this, "„" + name + "“ уште не е пренесено во новата каса.");
    }

    private void BuildTerminal()
    {
        // A first column of 254 pixels matches the device page, so captions line up on both pages.
        var grid = new Grid
        {
            Margin = new Thickness(4, 6, 0, 0),
            ColumnDefinitions = new ColumnDefinitions("254,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
        };
        // Each tuple is a grid row, its caption and its control; the controls get the same margin
        // and left alignment.
        foreach (var (row, label, box) in new (int, string, Control)[]
        {
            (0, "Режим", _vertical), (1, "Екран за нарачки", _screenMode), (2, "Почеток на работен ден", _dayStart),
        })
        {
            var caption = Label(label);
            Grid.SetRow(caption, row);
            Grid.SetRow(box, row);
            Grid.SetColumn(box, 1);
            box.Margin = new Thickness(0, 5);
            box.HorizontalAlignment = HorizontalAlignment.Left;
            grid.Children.Add(caption);
            grid.Children.Add(box);
        }
        _vertical.Width = _screenMode.Width = 280;
        _terminalPage.Children.Add(grid);
        _vatPayer.Margin = new Thickness(4, 12, 0, 0);
        _terminalPage.Children.Add(_vatPayer);
        _unattended.Margin = new Thickness(4, 8, 0, 0);
        _terminalPage.Children.Add(_unattended);
        _terminalPage.Children.Add(Hint("Ова решава во која даночна група се артиклите. Фирма што не е даночен\nобврзник продава само во група Г (0%); обврзник во А (18%), Б (5%) и В (10%).\nПогрешен одговор значи фискална сметка со погрешен данок."));
    }

    private void BuildDevice()
    {
        // The lists come from FiscalProbe with their first entries selected; speeds are held as
        // strings, so Baud parses the selection back to a number.
        _model.ItemsSource = FiscalProbe.Models.ToArray();
        _model.SelectedIndex = 0;
        _baud.ItemsSource = FiscalProbe.BaudRates.Select(b => b.ToString()).ToArray();
        _baud.SelectedIndex = 0;

        var grid = new Grid
        {
            Margin = new Thickness(4, 6, 0, 0),
            ColumnDefinitions = new ColumnDefinitions("254,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
        };
        // The serial port combo and the TCP address box share one grid cell; ShowDeviceKind makes
        // only one of them visible.
        var portControl = new Grid();
        portControl.Children.Add(_serialPort);
        portControl.Children.Add(_tcpAddress);
        // The connection row has no list, so it is never hidden; each other row's label and
        // control go into its list for ShowDeviceKind.
        foreach (var (row, label, box, rowControls) in new (int, TextBlock, Control, List<Control>?)[]
        {
            (0, Label("Врска"), _kind, null),
            (1, _portLabel, portControl, _portRow),
            (2, _baudLabel, _baud, _baudRow),
            (3, _modelLabel, _model, _modelRow),
        })
        {
            Grid.SetRow(label, row);
            Grid.SetRow(box, row);
            Grid.SetColumn(box, 1);
            box.Margin = new Thickness(0, 5);
            box.HorizontalAlignment = HorizontalAlignment.Left;
            grid.Children.Add(label);
            grid.Children.Add(box);
            rowControls?.AddRange(new Control[] { label, box });
        }
        _kind.Width = 280;
        _devicePage.Children.Add(grid);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10,
            Margin = new Thickness(4, 10, 0, 0) };
        actions.Children.Add(_probe);
        actions.Children.Add(_find);
        _devicePage.Children.Add(actions);
        _deviceResult.Margin = new Thickness(4, 6, 0, 0);
        _devicePage.Children.Add(_deviceResult);

        // The first kind is selected before the handlers are attached, so this initial selection
        // does not run DeviceChanged.
        _kind.SelectedIndex = 0;
        // A kind change first updates which rows are visible, then forgets a result that no longer
        // matches the settings.
        _kind.SelectionChanged += (_, _) => { ShowDeviceKind(); DeviceChanged(); };
        _serialPort.SelectionChanged += (_, _) => DeviceChanged();
        _baud.SelectionChanged += (_, _) => DeviceChanged();
        _model.SelectionChanged += (_, _) => DeviceChanged();
        _tcpAddress.TextChanged += (_, _) => DeviceChanged();
        _probe.Click += async (_, _) => await ProbeAsync();
        _find.Click += async (_, _) => await FindAsync();
    }

    /// <summary>
    /// What the answer was given for: kind, port, speed and model. Forgetting the answer
    /// when any of them changes happens in <see cref="DeviceChanged"/>.
    /// </summary>
    private string DeviceSettings => $"{DeviceKind}|{Port}|{_baud.SelectedItem}|{_model.SelectedItem}";

    // "No fiscal device" is its own answer: choosing it is what says the till works
    // without one.
    private bool DeviceAnswered => DeviceKind == "stub" || _answeredOn == DeviceSettings;

    // Held on the device page until the device has answered, unless the page was
    // reached from "Change the device".
    private bool HeldForDevice => !_deviceOnly && ReferenceEquals(Pages[_page], _devicePage) && !DeviceAnswered;
    private void ShowNext()
    {
        // Next is off while busy or while held on the device page.
        _next.Enabled = !_busy && !HeldForDevice;
        const string Hold = "„Следно“ е достапно откако апаратот ќе одговори на „Провери " +
            "го фискалниот апарат“. Ако нема фискален апарат, изберете „Без фискален апарат“.";
        // The hold text is written only into an empty result, so it never replaces a probe answer,
        // and it is cleared only while it is exactly that text, so a real answer stays once the
        // hold ends.
        if (HeldForDevice && string.IsNullOrEmpty(_deviceResult.Text))
        {
            _deviceResult.Text = Hold;
            _deviceResult.Foreground = Ui.Muted;
        }
        else if (!HeldForDevice && _deviceResult.Text == Hold)
            _deviceResult.Text = string.Empty;
    }

    /// <summary>
    /// A selection of -1 is clamped to 0, so no selection counts as a serial connection.
    /// </summary>
    private string DeviceKind =>
        SetupWizardSteps.DeviceKinds[Math.Clamp(_kind.SelectedIndex, 0, 2)];

    /// <summary>
    /// A TCP address is trimmed; a serial port is the selected item, or empty when there is none.
    /// </summary>
    private string Port => DeviceKind == "tcp" ? (_tcpAddress.Text ?? string.Empty).Trim()
                                               : _serialPort.SelectedItem as string ?? string.Empty;

    private void DeviceChanged()
    {
        // Only the result text is cleared; _answeredOn keeps the answered settings, so switching
        // back to exactly those settings makes Next available again.
        if (_answeredOn != null && _answeredOn != DeviceSettings) _deviceResult.Text = string.Empty;
        ShowNext();
    }

    private void ShowDeviceKind()
    {
        // The no-device kind hides port, speed, model, probe and port search; TCP shows port and
        // model but no speed and no port search.
        var serial = DeviceKind == "serial";
        var tcp = DeviceKind == "tcp";
        foreach (var control in _portRow.Concat(_modelRow)) control.IsVisible = serial || tcp;
        foreach (var control in _baudRow) control.IsVisible = serial;
        _serialPort.IsVisible = serial;
        _tcpAddress.IsVisible = tcp;
        _probe.IsVisible = serial || tcp;
        _find.IsVisible = serial;
        _portLabel.Text = tcp ? "Адреса (host:порта)" : "Порта";
        // The port list is filled only while it is empty; setting ItemsSource to null, as
        // LoadDeviceAsync and FindAsync do, is what forces a fresh listing here.
        if (serial && _serialPort.ItemCount == 0)
        {
            var ports = FiscalProbe.Ports().ToList();
            // A saved port missing from the current list is put first, so the saved choice can
            // still be selected.
            if (!string.IsNullOrEmpty(_savedSerial) && !ports.Contains(_savedSerial)) ports.Insert(0, _savedSerial);
            _serialPort.ItemsSource = ports;
            // The port they chose before, whether or not it is connected right now.
            _serialPort.SelectedItem = !string.IsNullOrEmpty(_savedSerial)
                ? _savedSerial
                : ports.FirstOrDefault();
        }
        // An empty TCP address gets a default so the box is never blank when TCP is chosen.
        if (tcp && string.IsNullOrEmpty(_tcpAddress.Text)) _tcpAddress.Text = "127.0.0.1:9560";
    }

    private async Task LoadDeviceAsync()
    {
        var device = await SetupWizardSteps.LoadDeviceAsync(_settings);
        // Any saved kind other than serial or TCP selects the no-device entry.
        _kind.SelectedIndex = device.Kind switch { "serial" => 0, "tcp" => 1, _ => 2 };
        if (!string.IsNullOrWhiteSpace(device.Port))
        {
            // A saved serial port that is not connected right now is still listed and
            // chosen.
            if (device.Kind == "tcp") _tcpAddress.Text = device.Port;
            else { _savedSerial = device.Port; _serialPort.ItemsSource = null; }
        }
        // A saved model or speed is restored only when it is still in FiscalProbe's lists, speeds
        // compared as strings; otherwise the first entry stays selected.
        if (!string.IsNullOrWhiteSpace(device.Model) && FiscalProbe.Models.Contains(device.Model))
            _model.SelectedItem = device.Model;
        if (!string.IsNullOrWhiteSpace(device.Baud) && FiscalProbe.BaudRates.Select(b => b.ToString()).Contains(device.Baud))
            _baud.SelectedItem = device.Baud;
        // Refills the serial list now that _savedSerial is set, which selects the saved port.
        ShowDeviceKind();
    }

    // The chosen speed, or 9600.
    private int Baud => int.TryParse(_baud.SelectedItem as string, out var baud) ? baud : 9600;

    private async Task ProbeAsync()
    {
        // While the probe runs, Back and Next are disabled and a progress message is shown.
        Busy(true, "Се проверува апаратот…");
        try
        {
            var result = await FiscalProbe.TryAsync(DeviceKind, Port, Baud,
                _model.SelectedItem as string ?? string.Empty);
            // The answer is for these exact settings; changing any of them forgets it.
            _answeredOn = result.Found ? DeviceSettings : null;
            // A failed probe shows FiscalProbe's description followed by advice to check the
            // device or choose no device.
            _deviceResult.Text = result.Found
                ? result.Describe()
                : result.Describe() + "\nПроверете дали е вклучен и поврзан, и обидете се повторно." +
                  " Без апарат, изберете „Без фискален апарат“ за да продолжите.";
            _deviceResult.Foreground = result.Found ? Ui.Green : Ui.Red;
        }
        finally { Busy(false, string.Empty); Message(string.Empty, false); }
    }

    // "Najdi port": the ports are tried and the one that answers is chosen.
    private async Task FindAsync()
    {
        Busy(true, "Се бараат порти…");
        try
        {
            // The port search tries the speed on screen, as the probe does, so the answer recorded
            // below is for that speed.
            var found = await FiscalProbe.FindAsync(_model.SelectedItem as string ?? string.Empty, Baud);
            if (found == null)
            {
                _deviceResult.Text = "Не е пронајден апарат на ниту една порта.\n" +
                                     "Проверете дали е вклучен и поврзан, и обидете се повторно." +
                                     " Без апарат, изберете „Без фискален апарат“ за да продолжите.";
                _deviceResult.Foreground = Ui.Red;
                return;
            }
            // The order matters: the found port becomes the saved one, the list is refilled and
            // the port selected, and only then is the answer recorded, so DeviceSettings already
            // holds the new port; the selection change fired during the refill ran DeviceChanged
            // before that.
            _savedSerial = found.Value.Port;
            _serialPort.ItemsSource = null; // lists the ports again
            ShowDeviceKind();               // and chooses the found one
            _answeredOn = DeviceSettings;
            _deviceResult.Text = found.Value.Port + ": " + found.Value.Result.Describe();
            _deviceResult.Foreground = Ui.Green;
        }
        finally { Busy(false, string.Empty); Message(string.Empty, false); }
    }

    private void BuildPrinter()
    {
        // The test button sits next to the printer list and prints to whichever printer is
        // selected at the moment.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(4, 6, 0, 0) };
        row.Children.Add(_printer);
        var test = new Tap("Тест печатење", null, TapKind.Primary, null, 15) { Width = 180, Height = 44 };
        test.Click += async (_, _) => await TestPrinterAsync();
        row.Children.Add(test);
        _printerPage.Children.Add(row);
        var hint = Hint(
            "Слиповите се нарачките за кујна и шанк. Касата работи и без печатач.\n\n" +
            "Тестот печати линијар и кирилица — погледнете ја хартијата пред да продолжите.");
        hint.Margin = new Thickness(4, 14, 0, 0);
        _printerPage.Children.Add(hint);
    }

    private void ShowPrinters()
    {
        // Printers are listed only on the first visit, so coming back keeps the earlier choice.
        if (_printer.ItemCount > 0) return;
        _printers = SetupWizardSteps.Printers();
        _printer.ItemsSource = new[] { "Без печатач на маркери (POS принтер)" }
            .Concat(_printers.Select(p => p.ToString())).ToArray();
        _printer.SelectedIndex = 0; // none by default
    }

    /// <summary>
    /// Index 0 is "none" and gives null; index 2 gives _printers[1], and an index past the list
    /// also gives null.
    /// </summary>
    private SlipPrinterTarget? ChosenPrinter => _printer.SelectedIndex > 0 && _printer.SelectedIndex - 1 < _printers.Count
        ? _printers[_printer.SelectedIndex - 1] : null;

    private async Task TestPrinterAsync()
    {
        // Testing needs a real printer; with "none" selected only a message is shown.
        if (ChosenPrinter is not { } target) { Message("Изберете печатач.", true); return; }
        Busy(true, "Се печати проба…");
        try
        {
            var (printed, message) = await SetupWizardSteps.TestPrinterAsync(_settings, target);
            // The message turns red when nothing was printed.
            Message(message, !printed);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { Message(ex.Message, true); }
        finally { Busy(false, string.Empty); }
    }

    private async Task NextAsync()
    {
        // The same conditions that disable the Next button are checked again here before anything
        // is saved.
        if (_busy || HeldForDevice) return;
        var current = Pages[_page];
        if (ReferenceEquals(current, _rolePage))
        {
            // A second till pairs instead of advancing; success closes the dialog and restarts,
            // failure leaves the role page with a message.
            if (_second.IsChecked == true) { await PairAsync(); return; }
        }
        else if (ReferenceEquals(current, _licencePage))
        {
            // Standalone needs its licence entered before the wizard goes on.
            if (IsStandalone && await _services.GetRequiredService<ZalmeVex.Core.Licensing.DesktopLicenceGate>()
                    .ReadGrantAsync() is null)
            {
                await _services.GetRequiredService<ITillDialogs>().InformAsync(this,
                    "За „Самостојна“ потребна е купена лиценца за galreRo. Притиснете „Внеси лиценца " +
                    "за galreRo…“ и внесете ја.\n\n" +
                    "Ако уште ја немате, изберете „Бесплатна верзија“ (до 15 артикли) и внесете ја " +
                    "лиценцата подоцна, во Администрација → Систем → Лиценца.");
                return;
            }
            // Standalone counts as needing no activation only once ReadGrantAsync returned a
            // grant; the flag passed is true for free or standalone and false for the third
            // choice.
            await SetupWizardSteps.SaveLicenceAsync(_settings, IsFree || IsStandalone);
        }
        else if (ReferenceEquals(current, _terminalPage))
        {
            var terminal = _services.GetRequiredService<TerminalSettings>();
            var database = _services.GetRequiredService<IDbBridge>();
            // Mode index 1 is retail and screen index 0 is touch, matching the order in which the
            // combos were filled.
            var retail = _vertical.SelectedIndex == 1;
            var touch = _screenMode.SelectedIndex == 0;
            var started = _dayStart.SelectedTime ?? TimeSpan.FromHours(5);
            await SetupWizardSteps.SaveTerminalAsync(terminal, database, retail, touch,
                TimeOnly.FromTimeSpan(started), _vatPayer.IsChecked == true);
        }
        else if (ReferenceEquals(current, _devicePage))
        {
            // The device is saved whether or not it was probed, because only the first-run
            // sequence holds on the answer; device-only mode ends here with "ok".
            await SetupWizardSteps.SaveDeviceAsync(_settings, DeviceKind, Port,
                _model.SelectedItem as string ?? string.Empty, _baud.SelectedItem as string ?? string.Empty);
            if (_deviceOnly) { Close("ok"); return; }
        }
        else if (ReferenceEquals(current, _printerPage))
            await SetupWizardSteps.SavePrinterAsync(_settings, ChosenPrinter);
        else if (IsQuickSetupPage(current))
        {
            // A page that fails its check keeps the user there and shows the problem.
            if (!LeaveQuickSetup(current)) return;
        }
        else
        {
            await FinishAsync();
            return;
        }
        Show(_page + 1);
    }

    private async Task FinishAsync()
    {
        Busy(true, "Се подготвува касата…");
        try
        {
            // A client finishes without a plan because its pages leave the plan out.
            var problems = await SetupWizardSteps.FinishAsync(_services, IsClient ? null : Plan());
            // Remote support is saved for every till; a client never sees the terminal page, so
            // for it the checkbox keeps its initial ticked state.
            await RemoteSupportSetup.SaveUnattendedAsync(_services, _unattended.IsChecked == true);
            // ProblemsText is null when there is nothing to report, and then no dialog is shown
            // before closing.
            var text = SetupWizardSteps.ProblemsText(problems);
            if (text != null)
                await _services.GetRequiredService<ITillDialogs>().InformAsync(this, text);
            // Closed with "ok" only after any problems have been shown, so EnsureSetUpAsync sees
            // completion after that.
            Close("ok");
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { Message(ex.Message, true); }
        finally { Busy(false, string.Empty); }
    }


    private void ShowSummary()
    {
        // Built from the answers as they stand: device described from kind, model and port,
        // printer as its text or null, plan null for a client.
        _summary.Text = SetupWizardSteps.Summary(_client, IsFree, IsStandalone,
            _vertical.SelectedItem as string ?? string.Empty,
            _screenMode.SelectedItem as string ?? string.Empty, _vatPayer.IsChecked == true,
            SetupWizardSteps.DescribeDevice(DeviceKind, _model.SelectedItem as string ?? string.Empty, Port),
            ChosenPrinter?.ToString(), IsClient ? null : Plan());
    }

    /// <summary>Busy blocks moving on.</summary>
    private void Busy(bool busy, string message)
    {
        // Setting the flag before ShowNext makes Next follow the busy state at once.
        _busy = busy;
        ShowNext();
        _back.Enabled = !busy;
        // An empty message leaves the current text, so callers that want it cleared call Message
        // themselves.
        if (message.Length > 0) Message(message, false);
    }

    private void Message(string text, bool bad)
    {
        _message.Text = text;
        // Red for a problem, green otherwise; an empty text shows nothing whichever color is set.
        _message.Foreground = bad ? Ui.Red : Ui.Green;
    }

    // --- page helpers

    private static StackPanel Page(string heading)
    {
        // The right margin keeps page contents clear of the scroll bar; the heading is the first
        // child and Build methods append after it.
        var panel = new StackPanel { Spacing = 8, Margin = new Thickness(0, 0, 18, 0) };
        panel.Children.Add(new TextBlock
        {
            Text = heading, FontSize = 19, FontWeight = FontWeight.Bold, Foreground = Ui.Ink,
            Margin = new Thickness(2, 0, 0, 8),
        });
        return panel;
    }

    /// <summary>
    /// Radios with the same group name exclude each other; the text wraps so long descriptions fit
    /// the dialog width.
    /// </summary>
    private static RadioButton Radio(string text, string group, bool on = false) => new()
    {
        Content = new TextBlock { Text = text, FontSize = 16, TextWrapping = TextWrapping.Wrap },
        GroupName = group, IsChecked = on, Margin = new Thickness(4, 2),
    };

    private static TextBlock Hint(string text) => new()
    {
        Text = text, FontSize = 14, Foreground = Ui.Muted,
        TextWrapping = TextWrapping.Wrap,
    };

    private static TextBlock Label(string text) => new()
    {
        Text = text, FontSize = 16, Foreground = Ui.Ink, VerticalAlignment = VerticalAlignment.Center,
    };

    private static TextBox Box() => new()
    {
        FontSize = 16, Height = 40, VerticalContentAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Each choice list starts with its first item selected, so the settings read from it are never
    /// left without a selection at start.
    /// </summary>
    private static ComboBox Choices(params string[] items)
    {
        return new ComboBox { ItemsSource = items, SelectedIndex = 0, Height = 40, FontSize = 15 };
    }

    // --- first-run speed setup

    /// <summary>
    /// The administrator, users, product groups, pre-configured products and tables
    /// pages of a main till.
    /// </summary>
    private void BuildQuickSetup()
    {
        // The four pages are independent, so the call order only matters in that each page
        // receives its own controls.
        BuildUsers();
        BuildGroups();
        BuildProducts();
        BuildFloor();
    }

    private bool IsQuickSetupPage(Control page) =>
        ReferenceEquals(page, _usersPage) || ReferenceEquals(page, _groupsPage)
        || ReferenceEquals(page, _productsPage) || ReferenceEquals(page, _floorPage);

    // The page answers are kept while the operator moves about, and read only when she
    // leaves or finishes; the plan is born on the first page shown.
    private QuickSetupPlan Plan() => _plan = SetupWizardSteps.PlanFor(_plan, _vertical.SelectedIndex == 1, IsFree);

    private void ShowQuickSetup(Control page)
    {
        // The administrator fields are refilled from the plan each time the users page is shown,
        // so typed but unsaved values there are replaced.
        var plan = Plan();
        if (ReferenceEquals(page, _usersPage))
        {
            _adminName.Text = plan.Administrator.Name;
            _adminPin.Text = plan.Administrator.Pin;
            ShowUsers();
        }
        else if (ReferenceEquals(page, _groupsPage)) ShowGroups();
        else if (ReferenceEquals(page, _productsPage)) ShowSamples();
        else if (ReferenceEquals(page, _floorPage)) ShowRooms();
    }

    // Leaving a page checks it: the administrator's details are taken, and a partly
    // typed user is added or its problem shown; products and rooms are checked.
    private bool LeaveQuickSetup(Control page)
    {
        var plan = Plan();
        if (ReferenceEquals(page, _usersPage))
        {
            // The administrator is checked first; only then are the trimmed name and PIN copied
            // into the plan as a new record value.
            var check = QuickSetup.AdministratorProblem(plan, _adminName.Text, _adminPin.Text);
            if (check != null) { Message(check, true); return false; }
            plan.Administrator = plan.Administrator with
            {
                Name = _adminName.Text.Trim(), Pin = _adminPin.Text.Trim(),
            };
            // A user typed but not yet added is added on leaving, or its problem keeps the page
            // open.
            var typed = QuickSetup.AddPending(plan, _userName.Text, _userPin.Text,
                _userSupervisor.IsChecked == true);
            if (typed != null) { Message(typed, true); return false; }
            // The inputs are cleared only after the user went into the plan, and the list is
            // redrawn to show it.
            _userName.Text = _userPin.Text = string.Empty;
            _userSupervisor.IsChecked = false;
            ShowUsers();
        }
        else if (ReferenceEquals(page, _productsPage))
        {
            // Products and rooms are checked on leaving; the groups page has no check of its own.
            var check = QuickSetup.ProductsProblem(plan);
            if (check != null) { Message(check, true); return false; }
        }
        else if (ReferenceEquals(page, _floorPage))
        {
            var check = QuickSetup.RoomsProblem(plan);
            if (check != null) { Message(check, true); return false; }
        }
        return true;
    }

    // --- POS users

    private void BuildUsers()
    {
        // Stacks a small muted caption above its input.
        static StackPanel Captioned(string caption, Control box)
        {
            var panel = new StackPanel { Spacing = 2 };
            panel.Children.Add(new TextBlock { Text = caption, FontSize = 14, Foreground = Ui.Muted });
            panel.Children.Add(box);
            return panel;
        }
        // The administrator row holds name and PIN together; LeaveQuickSetup is what checks and
        // stores them.
        var admin = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(4, 0, 0, 0) };
        admin.Children.Add(new TextBlock { Text = "Администратор", Width = 150, FontSize = 16, Foreground = Ui.Ink, VerticalAlignment = VerticalAlignment.Center });
        admin.Children.Add(_adminName);
        admin.Children.Add(Label("ПИН"));
        admin.Children.Add(_adminPin);
        _usersPage.Children.Add(admin);
        _usersPage.Children.Add(Indent(Hint("Задолжителен е: со неговиот ПИН се влегува во Администрација. 0000 е во упатството — сменете го.")));

        _usersPage.Children.Add(new TextBlock { Text = "Додај корисник", FontSize = 16, FontWeight = FontWeight.Bold, Foreground = Ui.Ink, Margin = new Thickness(4, 10, 0, 0) });
        var add = new Tap("Додај", null, TapKind.Primary, null, 16)
        {
            Width = 130, Height = 56, VerticalAlignment = VerticalAlignment.Bottom,
        };
        _userSupervisor.VerticalAlignment = VerticalAlignment.Bottom;
        _userSupervisor.Margin = new Thickness(0, 0, 0, 14);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(4, 2, 0, 0) };
        row.Children.Add(Captioned("Име", _userName));
        row.Children.Add(Captioned("ПИН (4 цифри)", _userPin));
        row.Children.Add(_userSupervisor);
        row.Children.Add(add);
        _usersPage.Children.Add(row);

        _usersPage.Children.Add(new TextBlock { Text = "Додадени корисници", FontSize = 16, FontWeight = FontWeight.Bold, Foreground = Ui.Ink, Margin = new Thickness(4, 10, 0, 0) });
        _usersPage.Children.Add(Indent(_userList));
        _usersPage.Children.Add(Indent(Hint("Се менуваат подоцна во Администрација → Корисници, каде се додаваат и клучеви и картички.")));

        // Adding checks the entry through QuickSetup.AddUser; on success the inputs and the
        // supervisor tick are cleared and the list is redrawn.
        add.Click += (_, _) =>
        {
            var error = QuickSetup.AddUser(Plan(), _userName.Text, _userPin.Text, _userSupervisor.IsChecked == true);
            if (error != null) { Message(error, true); return; }
            _userName.Text = _userPin.Text = string.Empty; _userSupervisor.IsChecked = false;
            Message(string.Empty, false);
            ShowUsers();
        };
    }

    private void ShowUsers()
    {
        var plan = Plan();
        _userList.Children.Clear();
        // With no users yet, a hint stands in for the list.
        if (plan.Users.Count == 0) _userList.Children.Add(Hint("Уште нема — само администраторот."));
        // Iterates a copy because the remove actions change plan.Users; each row removes its own
        // user and redraws the list.
        foreach (var user in plan.Users.ToList())
            _userList.Children.Add(Row(QuickSetup.UserLine(user), () => { plan.Users.Remove(user); ShowUsers(); }));
    }

    // --- product groups

    private void BuildGroups()
    {
        _groupsPage.Children.Add(Indent(Hint("Групите се табовите на екранот за продажба. Предложени се групите на примерните артикли; отстранете ги или додајте свои.")));
        _groupsPage.Children.Add(Indent(_groupList));
        var add = new Tap("Додај", null, TapKind.Primary, null, 16) { Width = 130, Height = 56 };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(4, 6, 0, 0) };
        row.Children.Add(_groupName);
        row.Children.Add(add);
        _groupsPage.Children.Add(row);
        _groupsPage.Children.Add(Indent(Hint("Се менуваат подоцна во Администрација → Артикли.")));

        add.Click += (_, _) =>
        {
            // QuickSetup.AddGroup returns an error text or null; the name box is cleared only on
            // success.
            var error = QuickSetup.AddGroup(Plan(), _groupName.Text);
            if (error != null) { Message(error, true); return; }
            _groupName.Text = string.Empty;
            Message(string.Empty, false);
            ShowGroups();
        };
    }

    private void ShowGroups()
    {
        var plan = Plan();
        _groupList.Children.Clear();
        // With no groups, a hint stands in for the chips.
        if (plan.Groups.Count == 0) _groupList.Children.Add(Hint("Нема групи. Артиклите што ќе ги изберете ја добиваат својата."));
        // Each group is a chip that removes that group when tapped, iterated over a copy for the
        // same reason as the users.
        foreach (var group in plan.Groups.ToList())
        {
            var chip = new Tap(group + "   ✕", null, TapKind.Plain, null, 16)
            {
                Height = 56, MinWidth = 120, Margin = new Thickness(0, 0, 10, 10), Padding = new Thickness(16, 0),
            };
            chip.Click += (_, _) => { plan.Groups.Remove(group); ShowGroups(); };
            _groupList.Children.Add(chip);
        }
    }

    // --- pre-configured products

    private void BuildProducts()
    {
        _productsPage.Children.Add(Indent(Hint("Касата не внесува ништо сама. Означете ги артиклите со кои сакате да почнете; секој оди во својата група. Цената е со ДДВ — сменете ја ако сакате.")));
        _productsPage.Children.Add(Indent(_sampleList));
        _productsPage.Children.Add(Indent(_tickedText));
        _productsPage.Children.Add(Indent(Hint("Цените, групите и останатите артикли се менуваат подоцна во Администрација → Артикли.")));
    }

    // The sample products, each with its tick and its price; while the list is being
    // filled the changes are not taken as the operator's.
    private void ShowSamples()
    {
        var plan = Plan();
        _showingSamples = true;
        _sampleList.Children.Clear();
        // Each sample starts ticked when its name is in plan.Ticked, with its price from
        // QuickSetup.PriceOf.
        foreach (var sample in plan.Samples)
        {
            var box = new CheckBox
            {
                Content = new TextBlock { Text = sample.Name, FontSize = 16 },
                IsChecked = plan.Ticked.Contains(sample.Name), Width = 200, MinHeight = 40,
            };
            var price = new TextBox
            {
                Text = QuickSetup.PriceText(QuickSetup.PriceOf(plan, sample)), FontSize = 16, Width = 90,
                Height = 40, MaxLength = 10, HorizontalContentAlignment = HorizontalAlignment.Right,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            // A typed price goes to SetPrice, which returns an error or null; a null error clears
            // the message, an error shows in red.
            price.TextChanged += (_, _) =>
            {
                if (!_showingSamples)
                    Message(QuickSetup.SetPrice(plan, sample.Name, price.Text) ?? string.Empty, true);
            };
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 6, Width = 360, Margin = new Thickness(0, 2),
            };
            row.Children.Add(box);
            row.Children.Add(price);
            // A refused tick is reverted with the flag raised, so this handler ignores its own
            // revert and the plan stays as Tick left it.
            box.IsCheckedChanged += (_, _) =>
            {
                if (_showingSamples) return;
                var error = QuickSetup.Tick(plan, sample.Name, box.IsChecked == true);
                if (error != null)
                {
                    Message(error, true);
                    _showingSamples = true;
                    box.IsChecked = false;
                    _showingSamples = false;
                    return;
                }
                Message(string.Empty, false);
                // The ticked summary is refreshed after each accepted change.
                _tickedText.Text = QuickSetup.TickedText(plan);
            };
            _sampleList.Children.Add(row);
        }
        // The summary is also set once after building, because the handlers skip it while the flag
        // is raised.
        _tickedText.Text = QuickSetup.TickedText(plan);
        _showingSamples = false;
    }

    // --- tables

    private void BuildFloor()
    {
        _floorPage.Children.Add(Indent(Hint("Една сала е задолжителна. Масите добиваат броеви по ред; распоредот и имињата се менуваат подоцна во Администрација → Маси.")));
        _floorPage.Children.Add(Indent(_roomList));
        var add = new Tap("Додај сала", null, TapKind.Plain, null, 16)
        {
            Width = 180, Height = 56, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(4, 4, 0, 0),
        };
        add.Click += (_, _) => { QuickSetup.AddRoom(Plan()); ShowRooms(); };
        _floorPage.Children.Add(add);
    }

    private void ShowRooms()
    {
        var plan = Plan();
        _roomList.Children.Clear();
        // Rooms are handled by index; index is copied per iteration so each row's handlers keep
        // their own position.
        for (var i = 0; i < plan.Rooms.Count; i++)
        {
            var index = i;
            var forDelete = plan.Rooms[i];
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            var name = new TextBox
            {
                MaxLength = 40,
                Text = forDelete.Name, FontSize = 16, Width = 260, Height = 56,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            // Records are replaced, not changed in place: each edit writes a new record with the
            // new name back at the same index.
            name.TextChanged += (_, _) => plan.Rooms[index] = plan.Rooms[index] with { Name = name.Text ?? string.Empty };
            row.Children.Add(name);
            var count = new TextBlock
            {
                Text = QuickSetup.TablesText(forDelete.Tables), FontSize = 16, Width = 110,
                TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Foreground = Ui.Ink,
            };
            // Moves the count by one and clamps it through QuickSetup.ClampTables, for example
            // four tables and a plus tap store ClampTables(5).
            void Step(int by)
            {
                plan.Rooms[index] = plan.Rooms[index] with { Tables = QuickSetup.ClampTables(plan.Rooms[index].Tables + by) };
                count.Text = QuickSetup.TablesText(plan.Rooms[index].Tables);
            }
            var less = new Tap("−", null, TapKind.Plain, null, 22) { Width = 56, Height = 56 };
            var more = new Tap("+", null, TapKind.Plain, null, 22) { Width = 56, Height = 56 };
            less.Click += (_, _) => Step(-1);
            more.Click += (_, _) => Step(+1);
            row.Children.Add(less);
            row.Children.Add(count);
            row.Children.Add(more);
            // The first room gets no remove button.
            if (index > 0)
            {
                var remove = new Tap("Отстрани", null, TapKind.Plain, null, 15) { Width = 130, Height = 56 };
                // Removing shifts later rooms down, so the list is redrawn to give every row its
                // new index.
                remove.Click += (_, _) => { plan.Rooms.RemoveAt(index); ShowRooms(); };
                row.Children.Add(remove);
            }
            _roomList.Children.Add(row);
        }
    }

    /// <summary>Screen-capture pass: the pages with a composed setup filled in.</summary>
    internal void FillForPictures(bool retail, bool filled)
    {
        // The mode is set before Plan() so the plan is made for the chosen mode.
        _vertical.SelectedIndex = retail ? 1 : 0;
        var plan = Plan();
        // Without filled only the plan for that mode exists; the rest adds sample content for the
        // pictures.
        if (!filled) return;
        QuickSetup.AddUser(plan, "Ана", "1234", false);
        QuickSetup.AddUser(plan, "Бојан", "5678", true);
        QuickSetup.AddGroup(plan, "Десерти");
        // Some of the pre-configured samples ticked.
        foreach (var name in plan.Samples.Take(9).Select(s => s.Name)) QuickSetup.Tick(plan, name, true);
        plan.Rooms.Add(new QuickRoom("Тераса", 4));
        plan.Rooms.Add(new QuickRoom("Шанк", 2));
    }

    /// <summary>
    /// The page's own left indent, so its texts line up under the page title rather
    /// than on the dialog's edge.
    /// </summary>
    private static Control Indent(Control control)
    {
        // Replaces left and right margins with a four-pixel left indent while keeping the top and
        // bottom margins.
        control.Margin = new Thickness(4, control.Margin.Top, 0, control.Margin.Bottom);
        return control;
    }

    // One added item in a list, with its own remove button.
    private static Control Row(string text, Action remove)
    {
        // The remove button is docked right and the text fills the rest of the row, so long texts
        // do not push the button away.
        var panel = new DockPanel { LastChildFill = true };
        var removeButton = new Tap("Отстрани", null, TapKind.Plain, null, 15) { Width = 130, Height = 48 };
        removeButton.Click += (_, _) => remove();
        DockPanel.SetDock(removeButton, Dock.Right);
        panel.Children.Add(removeButton);
        panel.Children.Add(new TextBlock
        {
            Text = text, FontSize = 16, Foreground = Ui.Ink, VerticalAlignment = VerticalAlignment.Center,
        });
        return panel;
    }
}
