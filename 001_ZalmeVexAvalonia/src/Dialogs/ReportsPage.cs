/*
 * Shows a dialog of sales reports for a chosen date range, loaded through one ReportSheets object
 * and shown as seven tabs over a single content area. The date bar, the Денес button, the first
 * attachment to the window and the Прикажи button all call ShowAsync, which loads every sheet for
 * the range and then redraws whichever tab is current. The control-type combo reloads only the
 * control sheet. The _loading flag keeps that combo's handler from firing while a full load is
 * running. Export writes the loaded sheets to a CSV file that the user picks.
 */
namespace ZalmeVex.Avalonia.Dialogs;

using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Controls.Templates;
using global::Avalonia.Layout;
using global::Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Admin;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data.Reports;
using ZalmeVex.Till;

/// <summary>Извештаите: избери датуми и истури ги по келнер, артикли, сметки, маси.</summary>
public sealed class ReportsPage : PageDialog
{
    /// <summary>
    /// Holds the data of the last load; every tab, the summary, the footer hint and the CSV export
    /// read from it, so these stay in step only after a load.
    /// </summary>
    private readonly ReportSheets _sheets;
    private readonly ITillDialogs _dialogs;
    /// <summary>
    /// Not readonly because the attach handler moves it forward when the business day has changed
    /// since construction.
    /// </summary>
    private DateOnly _today;
    private readonly TradingDay _tradingDay;
    private readonly CalendarDatePicker _from;
    private readonly CalendarDatePicker _to;
    private readonly TextBlock _summary;
    private readonly TextBlock _lines;       // ставките на селектираната сметка (or the control hint)
    private readonly ComboBox _kind;         // Сите / На масите / Контрола
    private readonly Grid _tabStrip;
    private readonly List<Tap> _tabs;
    private readonly ContentControl _list;
    /// <summary>
    /// Remembers the open tab so a reload can redraw the same tab with the new sheet data.
    /// </summary>
    private int _tab;
    /// <summary>
    /// True only for the duration of ShowAsync, so that changes to the combo during a full load do
    /// not start a second, control-only load.
    /// </summary>
    private bool _loading;

    /// <summary>Создава извештаите со денешниот ден.</summary>
    public ReportsPage(IServiceProvider services)
        : base("Извештаи", 1240, 720)
    {
        _from = DateBox();
        _to = DateBox();
        _summary = new TextBlock { FontSize = 15, Foreground = Ui.Ink, LineHeight = 22, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 8) };
        _lines = new TextBlock { FontSize = 14, Foreground = Ui.Muted, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, MaxHeight = 56, TextTrimming = TextTrimming.CharacterEllipsis };
        _kind = new ComboBox { ItemsSource = ReportSheets.ControlFilter, SelectedIndex = 0, FontSize = 15, Height = 42, MinWidth = 320, Margin = new Thickness(0, 0, 0, 6) };
        _tabStrip = new Grid();
        _tabs = [];
        _list = new ContentControl();

        ArgumentNullException.ThrowIfNull(services);
        _dialogs = services.GetRequiredService<ITillDialogs>();
        var clock = services.GetRequiredService<IClock>();
        _sheets = new ReportSheets(services.GetRequiredService<DayReportService>(), services.GetRequiredService<SupervisorReports>(), clock);
        // Starts from the business day for the clock's current time, not the calendar date, so
        // both pickers begin on that day.
        _today = services.GetRequiredService<BusinessDay>().DateOf(clock.Now);
        _tradingDay = services.GetRequiredService<TradingDay>();
        _from.SelectedDate = _today.ToDateTime(TimeOnly.MinValue);
        _to.SelectedDate = _from.SelectedDate;

        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        bar.Children.Add(Ui.Text("Од", 16));
        bar.Children.Add(_from);
        bar.Children.Add(Ui.Text("До", 16));
        bar.Children.Add(_to);
        // Resets both pickers to the remembered business day and reloads at once, without waiting
        // for Прикажи.
        Tap today = new("Денес") { Width = 140, Height = 46, Margin = new Thickness(10, 0, 0, 0) }; today.Click += async (_, _) => { _from.SelectedDate = _today.ToDateTime(TimeOnly.MinValue); _to.SelectedDate = _from.SelectedDate; await ShowAsync(); };
        Tap show = new("Прикажи", null, TapKind.Primary) { Width = 140, Height = 46 }; show.Click += async (_, _) => await ShowAsync();
        bar.Children.Add(today);
        bar.Children.Add(show);

        // По келнер / Артикли / Сметки / Контрола / Попусти / По час / Маси — tabs over one list.
        for (int index = 0; index < TabNames.Length; index++)
        {
            // Copies the loop counter so that each tab's click handler keeps its own index.
            int i = index;
            Tap tab = new(TabNames[i]) { Height = 46, Margin = new Thickness(0, 0, 6, 0) };
            tab.Click += (_, _) => ShowTab(i);
            _tabStrip.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            Grid.SetColumn(tab, i);
            _tabStrip.Children.Add(tab);
            _tabs.Add(tab);
        }
        _kind.SelectionChanged += async (_, _) =>
        {
            if (!_loading)
            {
                // Reloads only the control sheet with the new type and refreshes the footer hint;
                // the summary and the other sheets keep their last values.
                try { await _sheets.LoadControlAsync(From, To, _kind.SelectedIndex); _lines.Text = _sheets.ControlHint; ShowTab(_tab); }
                catch (Exception ex) when (ex is InvalidOperationException or IOException) { await _dialogs.InformAsync(this, ex.Message); }
            }
        };

        var top = new StackPanel();
        top.Children.Add(bar);
        top.Children.Add(_summary);
        _tabStrip.Margin = new Thickness(0, 0, 0, 8);
        top.Children.Add(_tabStrip);
        DockPanel.SetDock(top, Dock.Top);
        // In the DockPanel the top block docks to the top, and _list, as the last child, fills the
        // rest of the page.
        Body = new DockPanel { Children = { top, _list } };

        // The bill note beside the export button: what is selected on the Сметки tab.
        _lines.Text = "Кликнете на сметка за да ги видите ставките.";
        // Places the bill-lines text in the footer, beside the export button that is added next.
        SetFooter(_lines);
        AddButton("Зачувај како CSV", ExportAsync, TapKind.Secondary, 220);
        ShowTab(0);
        // Runs on every attachment to the visual tree and reloads each time, so a page that is
        // reopened shows fresh data.
        AttachedToVisualTree += async (_, _) =>
        {
            var now = await _tradingDay.TodayAsync();    // A page opened past midnight shows the new business day.
            if (now != _today) { _today = now; _from.SelectedDate = _today.ToDateTime(TimeOnly.MinValue); _to.SelectedDate = _from.SelectedDate; }
            await ShowAsync();
        };
    }

    private static readonly string[] TabNames = ["По келнер", "Артикли", "Сметки", "Контрола", "Попусти", "По час", "Маси"];

    /// <summary>
    /// Uses the remembered business day when the picker has been cleared; To does the same.
    /// </summary>
    private DateOnly From => DateOnly.FromDateTime(_from.SelectedDate ?? _today.ToDateTime(TimeOnly.MinValue));

    private DateOnly To => DateOnly.FromDateTime(_to.SelectedDate ?? _today.ToDateTime(TimeOnly.MinValue));

    private async Task ShowAsync()
    {
        // A reversed range is collapsed to a single day. For example, from the 10th to the 8th
        // becomes the 10th to the 10th before the load.
        if (To < From) _to.SelectedDate = _from.SelectedDate;
        _loading = true;
        // Redraws the current tab after the load, because the tabs show sheet data captured at the
        // time they were drawn.
        try { await _sheets.LoadAsync(From, To, _kind.SelectedIndex); _summary.Text = _sheets.Summary; _lines.Text = _sheets.ControlHint; ShowTab(_tab); }
        catch (Exception ex) when (ex is InvalidOperationException or IOException) { await _dialogs.InformAsync(this, ex.Message); }
        finally { _loading = false; }
    }

    private void ShowTab(int index)
    {
        _tab = index;
        // Highlights the chosen tab as Primary and shows every other tab as Secondary.
        for (int i = 0; i < _tabs.Count; i++) _tabs[i].Kind = i == index ? TapKind.Primary : TapKind.Secondary;
        switch (index)
        {
            case 0: _list.Content = Sheet(_sheets.Users); break;
            case 1: _list.Content = Sheet(_sheets.Products); break;
            // Only the bills tab reacts to taps; the lines load is started and not awaited.
            case 2: _list.Content = Sheet(_sheets.Bills, row => _ = ShowLinesAsync(row)); break;
            case 3:
                // Its type selector sits above the rows — both readings read as one report.
                DockPanel control = new();
                control.Margin = new Thickness(6, 6, 6, 0);
                // The one _kind combo is reused each time this tab is drawn, so it is first taken
                // out of its earlier panel, because an Avalonia control can have only one parent.
                DockPanel.SetDock(_kind, Dock.Top);
                if (_kind.Parent is Panel host) host.Children.Remove(_kind);
                control.Children.Add(_kind);
                control.Children.Add(Sheet(_sheets.Control));
                _list.Content = control;
                break;
            case 4: _list.Content = Sheet(_sheets.Discounts); break;
            case 5: _list.Content = Sheet(_sheets.Hours); break;
            default:  // Tables and which are open.
                // The open-tables sheet gets a fixed 200-pixel row, and the tables sheet fills the
                // remaining height.
                Grid tables = new() { RowDefinitions = new RowDefinitions("200,*") };
                var open = Sheet(_sheets.Open);
                var blocked = Sheet(_sheets.Tables);
                blocked.Margin = new Thickness(0, 10, 0, 0);
                Grid.SetRow(blocked, 1);
                tables.Children.Add(open);
                tables.Children.Add(blocked);
                _list.Content = tables;
                break;
        }
    }

    /// <summary>Single-picture report tabs can be opened directly in tests.</summary>
    internal void ShowTabForPictures(int index) => ShowTab(index);

    private async Task ShowLinesAsync(int row)
    {
        // Ignores indexes outside the loaded bill rows, for example a tap that arrives after a
        // reload with fewer bills.
        if (row >= 0 && row < _sheets.BillRows.Count) _lines.Text = await _sheets.LinesAsync(_sheets.BillRows[row]);
    }

    private static CatalogueList Sheet(ReportSheet sheet, Action<int>? tapped = null)
    {
        // Turns each column width into a star size, so a width of 2 becomes "2*" and columns share
        // the space in proportion.
        var list = new CatalogueList([..sheet.Columns.Select(c => new CatalogueColumn(c.Header, $"{c.Width}*", c.Right))])
        { RowFontSize = 15 };
        // Uses the row index as the tag so that a tap can be mapped back to its position; rows
        // marked Red are drawn in red.
        list.SetRows(sheet.Rows.Select((row, index) => new CatalogueRow(index, row.Cells, row.Red ? Ui.Red : null, null, null, false, true)));
        // Calls the callback only when the selected tag is an int, which means a row is selected.
        if (tapped != null) list.SelectionChanged += () => { if (list.SelectedTag is int index) tapped(index); };
        return list;
    }

    private async Task ExportAsync()
    {
        // A null result means the user cancelled, and nothing is written.
        await using var file = await FileChooser.SaveFileAsync("Зачувај го извештајот", ReportSheets.FileName(From, To), FileKind.Csv);
        if (file is null) return;
        try
        {
            // File.Create overwrites a file that already exists at the chosen path.
            await using (var stream = File.Create(file.Path))
            await using (var writer = new StreamWriter(stream, ReportSheets.CsvEncoding))
            {
                // Writes all loaded sheets, not just the tab that is shown.
                await writer.WriteAsync(ReportSheets.Csv(_sheets.All));
            }
            _dialogs.Toast(this, "Зачувано: " + file.Path);
        }
        catch (Exception ex)
        {
            // Any failure while writing is logged with its path and shown to the user, and it is
            // not rethrown.
            Serilog.Log.Warning(ex, "Report export to {Path} failed", file.Path);
            await _dialogs.InformAsync(this, "Не е зачувано: " + ex.Message);
        }
    }

    /// <summary>
    /// Shared factory for date pickers in the fixed day.month.year format used by the date bar.
    /// </summary>
    internal static CalendarDatePicker DateBox() => new()
    {
        SelectedDateFormat = CalendarDatePickerFormat.Custom,
        CustomDateFormatString = "dd.MM.yyyy",
        FontSize = 16,
        Height = 46,
        Width = 170,
        IsTodayHighlighted = true,
    };
}
