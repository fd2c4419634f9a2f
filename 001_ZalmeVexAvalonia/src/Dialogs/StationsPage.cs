/*
 * Builds a two-tab dialog: one tab hosts the station editor, the other a grid with one row per
 * kitchen station for choosing, testing and linking its print target and screens. Services are
 * resolved in the constructor, and the optional pairing, phone store and phone service may be
 * null, which turns off the screen features. Loading runs after the page joins the visual tree,
 * editor first and then the grid. LoadAsync rebuilds the grid from scratch and runs again whenever
 * the editor reports changes or a screen action finishes. Saving passes the row texts, both age
 * thresholds and the full-order flag to the shared setup object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Dialogs;

/// <summary>
/// Setup of the kitchen stations and where each station's slips print.
/// </summary>
public sealed class StationsPage : PageDialog
{
    private readonly IServiceProvider _services;
    private readonly UserInfo _user;
    private readonly ITillDialogs _dialogs;
    private readonly StationPrinterSetup _setup;
    private readonly IStationStore _stations;
    /// <summary>
    /// These three may be null; the screen button is then disabled and ScreenAsync returns at once.
    /// </summary>
    private readonly Core.Application.PhonePairing? _pairing;
    private readonly IPhoneStore? _devices;
    private readonly PhoneService? _phones;
    private readonly StationEditorView _editor;
    /// <summary>
    /// Minute thresholds for the screen colours, shown in the footer: amber 1 to 120, red 2 to 240.
    /// </summary>
    private readonly NumericUpDown _amber = Minutes(1, 120), _red = Minutes(2, 240);
    /// <summary>
    /// Columns hold station name (190), printer box (fills the rest), test button (110) and screen
    /// button (230).
    /// </summary>
    private readonly Grid _grid = new() { ColumnDefinitions = new ColumnDefinitions("190,*,110,230") };
    private readonly TextBlock _empty = new()
    {
        Text = StationPrinterSetup.Empty,
        FontSize = 15,
        Foreground = Ui.Muted,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 10),
    };
    /// <summary>
    /// Pairs each station with its printer box so SaveAsync can read the typed targets; it is
    /// rebuilt along with the grid.
    /// </summary>
    private readonly List<(KitchenStation Station, ComboBox Printer)> _rows = new();
    private readonly Tap _stationsTab = new("Станици") { Width = 200, Height = 48 };
    private readonly Tap _printersTab = new("Печатачи и екрани") { Width = 230, Height = 48 };
    private readonly ContentControl _page = new();
    private readonly CheckBox _fullOrder = new()
    {
        Content = "Целата нарачка и на печатачот на касата (за масата)",
        FontSize = 16,
        Margin = new Thickness(0, 12, 0, 0),
    };
    private readonly Control _printersPage;

    public StationsPage(
        IServiceProvider services,
        UserInfo user,
        StationSource source
    )
        : base("Станици и печатачи", 1100, 720)
    {
        _services = services;
        _user = user;
        _dialogs = services.GetRequiredService<ITillDialogs>();
        _stations = services.GetRequiredService<IStationStore>();
        _pairing = services.GetService<Core.Application.PhonePairing>();
        _devices = services.GetService<IPhoneStore>();
        _phones = services.GetService<PhoneService>();
        _setup = new StationPrinterSetup(
            services.GetRequiredService<ISettingsStore>(),
            _dialogs,
            services.GetService<Till.KitchenSlips>(),
            services.GetService<global::ZalmeVex.Printing.SlipService>(),
            services.GetService<KitchenBoard>()
        );
        // The editor is read-only when the stations come from the local source.
        _editor = new StationEditorView(
            _stations,
            services.GetService<IStationEditor>(),
            services.GetRequiredService<IMasterDataStore>(),
            readOnly: source == StationSource.Local,
            _setup,
            _dialogs
        );
        // Reloads the printer grid so added, renamed or removed stations show up there too.
        _editor.StationsChanged += async () => await LoadAsync();

        var printers = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new TextBlock
                {
                    Text =
                        "Станиците и што оди во нив се поставуваат во Stratus (galreRo подесувања → Станици). Тука се избира каде печати секоја: печатач на мрежа (на пр. 192.168.1.60), печатач приклучен на компјутерот (USB) или печатачот на оваа каса - тогаш слипот излегува тука, со името на станицата одгоре.",
                    FontSize = 14,
                    Foreground = Ui.Muted,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 6),
                },
                _grid,
                _empty,
                _fullOrder,
            },
        };
        _printersPage = new ScrollViewer { Content = printers };
        _stationsTab.Click += (_, _) => ShowTab(true);
        _printersTab.Click += (_, _) => ShowTab(false);
        var tabs = DevicesUi.Row(8, new Control[] { _stationsTab, _printersTab });
        tabs.Margin = new Thickness(0, 0, 0, 10);
        var page = new DockPanel();
        DockPanel.SetDock(tabs, Dock.Top);
        page.Children.Add(tabs);
        page.Children.Add(_page);
        Body = page;
        SetFooter(
            DevicesUi.Row(
                6,
                Small("Екран: жолто по"),
                _amber,
                Small("мин, црвено по"),
                _red,
                Small("мин")
            )
        );
        AddButton("Зачувај", SaveAsync, TapKind.Primary, 170);
        ShowTab(true);
        // Posting defers the loads until after attachment, and awaiting them in turn keeps the
        // editor ahead of the grid; this runs again on each attach.
        AttachedToVisualTree += (_, _) =>
            global::Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
            {
                await _editor.LoadAsync();
                await LoadAsync();
            });
    }

    /// <summary>
    /// An increment of 1 and format "0" keep the value to whole minutes.
    /// </summary>
    private static NumericUpDown Minutes(int minimum, int maximum)
    {
        var value = new NumericUpDown
        {
            Minimum = minimum,
            Maximum = maximum,
            Increment = 1m,
            FormatString = "0",
            Width = 120,
            Height = 46,
            FontSize = 16,
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        return value;
    }

    private static TextBlock Small(string text)
    {
        return Ui.Text(text, 15);
    }

    internal void ShowPrinters()
    {
        ShowTab(false);
    }

    private void ShowTab(bool stations)
    {
        _stationsTab.Kind = stations ? TapKind.Primary : TapKind.Secondary;
        _printersTab.Kind = stations ? TapKind.Secondary : TapKind.Primary;
        _page.Content = stations ? _editor : _printersPage;
    }

    private async Task LoadAsync()
    {
        // Runs before the rows are built, since each printer box takes its items from
        // _setup.Choices.
        _setup.LoadTargets();
        var setup = await _stations.GetAsync();
        // With no phone store there are no screens; otherwise only screen devices that are not
        // revoked count.
        var screens = _devices == null
            ? new List<PhoneDevice>()
            : (await _devices.GetAllAsync()).Where(d => d.IsScreen && !d.IsRevoked).ToList();
        _fullOrder.IsChecked = await _setup.FullOrderAsync();
        (int Amber, int Red) ages = _setup.Ages();
        _amber.Value = ages.Amber;
        _red.Value = ages.Red;
        // Grid rows, children and _rows are cleared together so row indexes restart at 0 and _rows
        // matches the grid.
        _grid.Children.Clear();
        _grid.RowDefinitions.Clear();
        _rows.Clear();
        foreach (KitchenStation station in setup.Stations)
        {
            // The index is the row count before adding, so the third station lands in row 2.
            int row = _grid.RowDefinitions.Count;
            _grid.RowDefinitions.Add(new RowDefinition(new GridLength(56)));
            var name = new TextBlock
            {
                Text = "● " + station.Name + (station.IsDefault ? "  (основна)" : string.Empty),
                FontSize = 16,
                FontWeight = FontWeight.Bold,
                Foreground = StationEditorView.Colour(station.Color) ?? Ui.Ink,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            var printer = new ComboBox
            {
                IsEditable = true,
                ItemsSource = _setup.Choices,
                Height = 46,
                FontSize = 16,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0),
                Text = await _setup.ConfiguredTextAsync(station),
            };
            var test = new Tap("Проба", fontSize: 15)
            {
                Height = 46,
                Margin = new Thickness(0, 0, 6, 0),
            };
            // printer.Text is read at click time, so a test uses the current unsaved text.
            test.Click += async (_, _) => await _setup.TestAsync(this, station, printer.Text);
            // Stations may be null; comparing with true treats that as not assigned to this
            // station.
            var mine = screens.Where(s => s.Stations?.Contains(station.Id) == true).ToList();
            var all = new Tap(StationPrinterSetup.ScreenText(mine), fontSize: 15)
            {
                Height = 46,
                Enabled = _pairing != null && _phones != null,
            };
            all.Click += async (_, _) => await ScreenAsync(station, mine);
            foreach ((Control element, int column) in new[]
            {
                (name as Control, 0),
                (printer, 1),
                (test, 2),
                (all, 3),
            })
            {
                Grid.SetRow(element, row);
                Grid.SetColumn(element, column);
                _grid.Children.Add(element);
            }
            _rows.Add((station, printer));
        }
        // Exactly one of the grid and the empty message is visible.
        _grid.IsVisible = setup.Stations.Count > 0;
        _empty.IsVisible = setup.Stations.Count == 0;
    }

    private Task SaveAsync()
    {
        // A null printer text is sent as empty, and empty minute boxes fall back to 8 and 15.
        return _setup.SaveAsync(
            this,
            _rows.Select(r => (r.Station, r.Printer.Text ?? string.Empty)),
            (int)(_amber.Value ?? 8m),
            (int)(_red.Value ?? 15m),
            _fullOrder.IsChecked == true
        );
    }

    private async Task ScreenAsync(KitchenStation station, IReadOnlyList<PhoneDevice> mine)
    {
        if (_pairing == null || _phones == null)
        {
            return;
        }
        // The setup returns an action string; only "pair" continues to the pairing dialog.
        string action = await _setup.ScreenAsync(this, station, mine, _pairing, _user.Id);
        bool paired = action == "pair";
        if (paired)
        {
            // The pairing dialog returns null when nothing was paired, so only a non-null result
            // shows the confirmation toast.
            paired = await DialogLayer.Current.ShowAsync<string>(
                new Admin.PhonesPairScreenDialog(_services, _user.Id, station)
            ) != null;
        }
        if (paired)
        {
            _dialogs.Toast(this, "Екранот е поврзан. „" + station.Name + "“ ги добива нарачките на него.");
        }
        // Reloads in every case so the screen button text reflects the current links.
        await LoadAsync();
    }
}
