/*
 * Edits the table-bill, shift, floor-button and QR-ordering settings in one scrollable two-column
 * form. The constructor lays out the form through Heading and Row, and each call appends a new
 * auto-height grid row, so the order of calls is the display order. On attach, LoadAsync fills the
 * controls from ServiceSettingsValues and QrOrderSettings and builds one check box per product
 * group. SaveAsync writes both records back in that order and closes the dialog only after both
 * are saved.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;
using ZalmeVex.Printing;
using ZalmeVex.Till;
using Ui = ZalmeVex.Avalonia.Controls.Ui;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>Сметка за маса и смена.</summary>
public sealed class ServicePage : PageDialog
{
    private readonly ISettingsStore _settings;
    private readonly ITillDialogs _dialogs;
    private readonly TextBox _wifiName = Box(), _wifiPassword = Box(), _reviewUrl = Box();
    /// <summary>
    /// Whole minutes from 0 to 240.
    /// </summary>
    private readonly NumericUpDown _waitMinutes = new() { Minimum = 0, Maximum = 240, Increment = 1, FormatString = "0", FontSize = 17, Height = 44, Width = 160, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly CheckBox _cashCount = Check("Келнерот ја брои готовината при одјава"), _ratingQr = Check("QR за оценка на келнерот на сметката"), _showTakings = Check("„Мојот промет“ (келнерот го гледа својот промет)"), _showHeat = Check("„Промет по маси“ (само за супервизор)");
    private readonly CheckBox _qrEnabled = Check("Гостите нарачуваат преку QR кодот на масата");
    private readonly TextBox _qrStore = Box();
    /// <summary>
    /// Load and save depend on these item positions: index 1 means drinks go direct here, and
    /// pickup at the bar in _qrPickup.
    /// </summary>
    private readonly ComboBox _qrConfirm = Combo("Секогаш", "Пијалоците директно");
    private readonly ComboBox _qrPickup = Combo("Келнерот ја носи на маса", "Гостинот ја подига на шанк (кафе)");
    /// <summary>
    /// Holds one check box per product group, and each box's Tag carries the group id.
    /// </summary>
    private readonly StackPanel _qrDrinks = new() { Spacing = 2 };
    private readonly IMasterDataStore _masterData;
    private readonly ScrollViewer _scroll;
    /// <summary>
    /// Column 0 is a fixed 250 for captions; column 1 takes the remaining width.
    /// </summary>
    private readonly Grid _grid = new()
    {
        ColumnDefinitions = new ColumnDefinitions("250,*"),
        Margin = new Thickness(0, 0, 16, 0),
    };

    public ServicePage(AdminContext context) : base("Сметка за маса и смена", 760, 820)
    {
        IServiceProvider services = context.Services;
        _settings = services.GetRequiredService<ISettingsStore>();
        _dialogs = context.Dialogs;
        _masterData = services.GetRequiredService<IMasterDataStore>();

        SlipService? printing = services.GetService<SlipService>();
        // The POS button is enabled and highlighted only when a POS printer is found; the fiscal
        // button is always disabled.
        bool posPrinter = ServiceSettingsValues.HasPosPrinter(printing);
        Tap posTap = new("POS печатач", null, posPrinter ? TapKind.Ok : TapKind.Normal, null, 15) { Width = 170, Height = 56, Enabled = posPrinter };
        Tap fiscalTap = new("Фискален апарат (нефискално)", null, TapKind.Normal, null, 15) { Width = 260, Height = 56, Enabled = false };
        StackPanel printers = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        printers.Children.Add(posTap);
        printers.Children.Add(fiscalTap);
        Heading("Сметка за маса");
        Row("Се печати на", printers);
        Row(string.Empty, Hint(ServiceSettingsValues.PrinterHint(printing)));
        Row("Wi-Fi мрежа", _wifiName);
        Row("Wi-Fi лозинка", _wifiPassword);
        Row("Линк за рецензија", _reviewUrl);
        Row(string.Empty, Hint("Секое пополнето поле е QR код на дното од сметката. Празно — нема код."));
        Row("Масата станува жолта по (мин.)", _waitMinutes);
        Row(string.Empty, _ratingQr);
        Row(string.Empty, Hint("Гостинот дава ѕвезди и коментар на страница во Stratus. Кажете им на келнерите пред да го вклучите."));
        Heading("Крај на смена");
        Row(string.Empty, _cashCount);
        Heading("Копчиња на салата");
        Row(string.Empty, _showTakings);
        Row(string.Empty, _showHeat);

        Heading("QR нарачки");
        Row(string.Empty, _qrEnabled);
        Row("Име за гостите", _qrStore);
        Row("Потврда на QR нарачки", _qrConfirm);
        Row("Пијалоци (одат директно)", _qrDrinks);
        Row("Подигање", _qrPickup);
        Row(string.Empty, Hint("Ништо не оди во кујна без потврда. „Пијалоците директно“: нарачка само од пијалоци, на маса што веќе има сметка, оди сама на шанк под келнерот на масата. Без врска со Stratus гостите можат само да го повикаат келнерот. Налепниците отпечатени пред QR нарачките треба да се отпечатат повторно (Маси → „QR за повик“)."));

        _scroll = new ScrollViewer { Content = _grid };
        Body = _scroll;
        CloseButton.Label = "Откажи";
        AddButton("Зачувај", SaveAsync, TapKind.Ok, 170);
        AttachedToVisualTree += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Lets a caller bring the last rows of the form into view.
    /// </summary>
    public void ScrollToEnd() => _scroll.ScrollToEnd();

    private static TextBox Box() => new() { FontSize = 17, Height = 44, VerticalContentAlignment = VerticalAlignment.Center };
    private static CheckBox Check(string text) => new() { Content = text, FontSize = 16 };
    private static ComboBox Combo(params string[] items) => new()
    {
        ItemsSource = items,
        SelectedIndex = 0,
        FontSize = 16,
        MinHeight = 44,
        HorizontalAlignment = HorizontalAlignment.Stretch,
    };
    private static TextBlock Hint(string text) => new()
    {
        Text = text,
        FontSize = 14,
        Foreground = Ui.Muted,
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// The heading gets its own row spanning both columns, and its top margin of 14 separates it
    /// from the previous section.
    /// </summary>
    private void Heading(string text)
    {
        TextBlock heading = Ui.Text(text, 19, Ui.Ink, FontWeight.Bold);
        heading.Margin = new Thickness(0, 14, 0, 4);
        _grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        Grid.SetRow(heading, _grid.RowDefinitions.Count - 1);
        Grid.SetColumnSpan(heading, 2);
        _grid.Children.Add(heading);
    }

    /// <summary>
    /// The caption goes in column 0 and the control in column 1 of a new row; an empty caption
    /// still adds a label, so the control keeps its place. Any margin already set on the control is
    /// replaced.
    /// </summary>
    private void Row(string caption, Control control)
    {
        _grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        int row = _grid.RowDefinitions.Count - 1;
        TextBlock label = Ui.Text(caption, 15, Ui.Muted);
        label.TextWrapping = TextWrapping.Wrap;
        Grid.SetRow(label, row);
        Grid.SetRow(control, row);
        Grid.SetColumn(control, 1);
        control.Margin = new Thickness(0, 4);
        _grid.Children.Add(label);
        _grid.Children.Add(control);
    }

    private async Task LoadAsync()
    {
        ServiceSettingsValues values = await ServiceSettingsValues.LoadAsync(_settings);
        _wifiName.Text = values.WifiName;
        _wifiPassword.Text = values.WifiPassword;
        _reviewUrl.Text = values.ReviewUrl;
        _waitMinutes.Value = values.WaitMinutes;
        _cashCount.IsChecked = values.CashCount;
        _ratingQr.IsChecked = values.RatingQr;
        _showTakings.IsChecked = values.ShowTakings;
        _showHeat.IsChecked = values.ShowHeat;

        QrOrderSettings qr = await QrOrderSettings.LoadAsync(_settings);
        _qrEnabled.IsChecked = qr.Enabled;
        _qrStore.Text = qr.StoreName;
        _qrConfirm.SelectedIndex = qr.DrinksDirect ? 1 : 0;
        _qrPickup.SelectedIndex = qr.PickupAtBar ? 1 : 0;
        // The box is cleared first so that attaching the page again does not duplicate the group
        // boxes.
        _qrDrinks.Children.Clear();
        foreach (ProductGroupInfo group in await _masterData.GetGroupsAsync())
            _qrDrinks.Children.Add(new CheckBox
            {
                Content = group.Name,
                Tag = group.Id,
                IsChecked = qr.DrinkGroups.Contains(group.Id),
                FontSize = 15,
            });
    }

    private async Task SaveAsync()
    {
        // Empty text boxes become empty strings, a cleared number becomes 0, and the int cast
        // truncates any fraction, so 12.7 becomes 12.
        ServiceSettingsValues values = new(
            _wifiName.Text ?? string.Empty,
            _wifiPassword.Text ?? string.Empty,
            _reviewUrl.Text ?? string.Empty,
            (int)(_waitMinutes.Value ?? 0),
            _cashCount.IsChecked == true,
            _ratingQr.IsChecked == true,
            _showTakings.IsChecked == true,
            _showHeat.IsChecked == true);
        // If the first save reports false, the QR settings are not saved and the dialog stays
        // open.
        if (!await values.SaveAsync(_settings, _dialogs, this))
            return;
        QrOrderSettings qr = new(
            _qrEnabled.IsChecked == true,
            _qrConfirm.SelectedIndex == 1,
            _qrPickup.SelectedIndex == 1,
            _qrDrinks.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (long)c.Tag!).ToList(),
            _qrStore.Text ?? string.Empty);
        await qr.SaveAsync(_settings);
        // Reached only after both records are saved, so the dialog returns "ok" only on a full
        // save.
        Close("ok");
    }
}
