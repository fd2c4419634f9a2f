using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;

using System.Threading.Tasks;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Till;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using FloorAlert = ZalmeVex.Till.FloorAlert;
using TableState = ZalmeVex.Till.TableState;

namespace ZalmeVex.Avalonia.Screens;

public sealed class FloorScreen : Grid, IKeyed
{
    readonly IServiceProvider _services;
    readonly UserInfo _user;
    readonly IMasterDataStore _masterData;
    readonly IDocumentStore _documents;
    readonly ISettingsStore? _settings;
    readonly ITillDialogs _dialogs;
    readonly ITableStateStore? _memos;
    readonly TableLocks? _locks;
    readonly IFloorPlanStore? _plan;
    readonly FloorPlanView _floor;
    readonly ScrollViewer _grid;
    readonly ImageStore _pictures;
    bool _planView;
    readonly WrapPanel _sections;
    readonly WrapPanel _tables;
    readonly Tap _mineOnlyButton, _takingsButton, _editPlan, _heatButton;
    readonly Tap _newTable, _administration;
    bool _showTakings = true, _showHeat = true;
    int _heatDays;
    IReadOnlyDictionary<Guid, ZalmeVex.Data.Reports.TableTakings> _heat = new Dictionary<Guid, ZalmeVex.Data.Reports.TableTakings>();
    readonly List<(Guid Id, Tap Button)> _sectionButtons = [];
    Guid _sectionId;
    bool _seeOtherAmounts = true, _mineOnly;
    FloorTimerSettings _timers = new(60, 120, 30);
    int _billWaitMinutes = 20;
    bool _opened;
    bool _fromAdministration;
    bool _busy;

    public PickedTable? OpenOnStart
    {
        get; set;
    }   // a takeaway order opens its table straight away

    // Where a move, merge or hand-over stands.
    enum Pick
    {
        None,
        Source,
        Target
    }

    Pick _pick;
    // Whose bill is being carried over to another table
    (Guid Id, string Name) _carried;
    public event Action<Document, Action>? OrderOpened;
    readonly Tap _moveKey = new("Премести / Предади", "F7");

    /// <summary>
    /// Exactly one redraw at a time. The signal and the timer may bring one change
    /// several times over.
    /// </summary>
    bool _reloading, _reloadAgain;
    public event Action? LoggedOut;
    public event Action? AdministrationAsked;

    IDisposable? _tick;
    readonly TextBlock _messages;
    readonly TextBlock _noticeText = new() { FontSize = 15, FontWeight = FontWeight.SemiBold, Foreground = Ui.Ink, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    readonly Border _noticeBar;
    readonly List<string> _noticeLines = [];
    readonly HashSet<string> _marked = [];

    bool _restaurant = true;
    readonly Tap _mode = new("Режим: Екран", "F9");
    string _defaultScreenMode = "Touch";
    bool _keyboardMode;
    public event Action? ModeAsked;
    readonly TableNotices _notices;
    string _gridLayout = string.Empty;   // which tables the grid holds now
    readonly Dictionary<Guid, (Tap Control, string Showing)> _tiles = [];

    public void ShowMode(bool keyboard) { _keyboardMode = keyboard; _mode.Label = keyboard ? "Режим: Тастатура" : "Режим: Екран"; }

    public FloorScreen(IServiceProvider services, UserInfo user)
    {
        _services = services;
        _user = user;
        _notices = new TableNotices(services, user);
        _masterData = services.GetRequiredService<IMasterDataStore>();
        _documents = services.GetRequiredService<IDocumentStore>();
        _settings = services.GetRequiredService<ISettingsStore>();
        _dialogs = services.GetRequiredService<ITillDialogs>();
        _memos = services.GetService<ITableStateStore>();
        _locks = services.GetService<TableLocks>();
        _plan = services.GetService<IFloorPlanStore>();
        _floor = new FloorPlanView { IsVisible = false };
        _pictures = new ImageStore(AppPaths.FloorFolder);
        _sections = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            ItemSpacing = 8,
            LineSpacing = 8
        };
        _tables = new WrapPanel { Margin = new(12) };
        _mineOnlyButton = new Tap("Само мои маси") { Width = 180, Height = 52 };
        _takingsButton = new Tap("Мојот промет", null, TapKind.Quiet) { Width = 170, Height = 52, IsVisible = false };
        _editPlan = new("✎ Распоред", null, TapKind.Quiet) { Width = 170, Height = 52, IsVisible = false };
        _heatButton = new(FloorHeat.ButtonText(0), null, TapKind.Quiet) { Width = 190, Height = 52, IsVisible=false };
        _newTable = new("Нова маса", "F3", TapKind.Selected) { IsVisible = false };
        _administration = new Tap("Администрација", null, TapKind.Dark, Ui.Dark);
        _messages = new TextBlock { FontSize = 15, FontWeight = FontWeight.SemiBold, Foreground = Ui.Ink, TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        _noticeBar = new Border { Background = Ui.Brush("#DCEBFA"), Padding = new(22, 8), IsVisible = false };

        RowDefinitions = new RowDefinitions("Auto,*,Auto");
        Background = Ui.Page;
        TopBarStatus.Attach(services);

        var header = new StackPanel { Background = Ui.White, Margin = new Thickness(0, 0, 0, 1) };
        _sections.Children.Add(_mineOnlyButton);
        _sections.Children.Add(_takingsButton);
        _sections.Children.Add(_heatButton);
        _sections.Children.Add(_editPlan);
        _editPlan.Click += async (_, _) =>
        {
            await FloorEditorDialog.OpenAsync(_services, _user, _sectionId);
            await FloorPlanSync.BackUpAsync(_services);
            await LoadTablesAsync();
        };
        var legend = LegendPanel();
        legend.Margin = new Thickness(16, 0, 0, 0); legend.Height = 52;
        _sections.Children.Add(legend);

        header.Children.Add(new Border { Padding = new Thickness(12, 10), Child = _sections });

        var banner = new Border
        {
            Background = Ui.Brush("#FFF3CD"),
            Padding = new Thickness(22, 0),
            Height = 40,
            IsVisible = false,
            // A boss can write over what the waiters see. Everyone else just reads it.
            Cursor = user.IsSupervisor ? new Cursor(StandardCursorType.Hand) : null
        };
        
        banner.PointerPressed += async (_, e) =>
        {
            if (!_user.IsSupervisor || _busy) return;
            e.Handled = true; _busy = true;
            try { await DayMessages.EditAsync(this, _services, _user); }
            finally { _busy = false; }
            await ShowMessagesAsync();
        };
        
        banner.Child = _messages;
        header.Children.Add(banner);
        // What the till said in one place is there for someone at another
        // this time. It goes when you take it — not on a timer: someone
        // who walks away from the desk still has their answer when they
        // get back.
        _noticeBar.Child = _noticeText;
        _noticeBar.Cursor = new Cursor(StandardCursorType.Hand);
        _noticeBar.PointerPressed += async (_, e) =>
        {
            e.Handled = true;
            _noticeLines.Clear();
            _marked.Clear();
            ShowNotices();
            await LoadTablesAsync();
        };
        header.Children.Add(_noticeBar);

        Children.Add(header);

        _grid = new ScrollViewer { Content = _tables };
        Grid.SetRow(_grid, 1);
        Children.Add(_grid);

        // The plan covers the tables — walls and decor, the tables where they sit.
        Grid.SetRow(_floor, 1);
        Children.Add(_floor);
        _floor.TableTapped += item => TappedAsync(item);
        _floor.TableHeld += item => _ = HoldAsync(item.Id, item.Name);
        _floor.TableDropped += (from, to) => DropAsync(from, to);

        var fast = new Tap("Брза продажба", "F2");
        fast.Click += (_, _) => OpenAsync(null, string.Empty);
        _newTable.Click += (_, _) => NewTableAsync();
        var closed = new Tap("Затворени сметки", "F4");
        closed.Click += (_, _) => ClosedBillsAsync();
        var open = new Tap("Отворени сметки", "F6");
        open.Click += (_, _) => OpenBillsAsync();
        _moveKey.Click += (_, _) => StartPick();
        _mode.Click += (_, _) => ModeAsked?.Invoke();
        _administration.Click += (_, _) => { _fromAdministration = true; AdministrationAsked?.Invoke(); };
        _administration.IsVisible = user.IsSupervisor;
        var logout = new Tap("Одјава", null, TapKind.Plain, null, 16);
        logout.Click += (_, _) => LogoutAsync();
        var keys = new Grid { Margin = new Thickness(12, 10, 6, 10), Height = 60 };

        void Col(Tap tap, double width)
        {
            // Each key column is star-sized but capped at its button's width; a hidden button sets
            // the cap to 0, so its column takes no space.
            keys.ColumnDefinitions.Add(new ColumnDefinition(width, GridUnitType.Star) { MaxWidth = width });
            // Nothing hangs onto the column's width once the button's gone — the other
            // keys keep theirs.
            tap.Margin = new Thickness(0, 0, 6, 0);
            Grid.SetColumn(tap, keys.ColumnDefinitions.Count - 1);
            keys.Children.Add(tap);
            tap.PropertyChanged += (_, e) =>
            {
                // The column index is read back from the button, so the cap follows the button's
                // own column.
                if (e.Property == IsVisibleProperty) keys.ColumnDefinitions[Grid.GetColumn(tap)].MaxWidth = tap.IsVisible ? width : 0;
            };
            keys.ColumnDefinitions[^1].MaxWidth = tap.IsVisible ? width : 0;
        }

        Col(fast, 230);
        Col(_mode, 210);
        Col(_newTable, 190); Col(closed, 170); Col(open, 230); Col(_moveKey, 230);
        // The star column takes the remaining width, keeping administration and logout at the
        // right-hand end.
        keys.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));   // the spare space
        // Administration and logout get a minimum width so they stay usable when the row is
        // narrow; administration gets none when it is hidden.
        Col(_administration, 210); keys.ColumnDefinitions[^1].MinWidth = _administration.IsVisible ? 196 : 0;
        Col(logout, 176); keys.ColumnDefinitions[^1].MinWidth = 140;

        var foot = new Border { Background = Ui.White, Child = keys };
        Grid.SetRow(foot, 2);
        Children.Add(foot);
        _takingsButton.Click += (_, _) => TakingsAsync();
        _heatButton.Click += async (_, _) =>
        {
            _heatDays = FloorHeat.Next(_heatDays);
            ShowHeatButton();
            if (_heatDays > 0 && !_floor.IsVisible)
                _dialogs.Toast(this, "Прометот по маси се гледа на планот на салата.");
            await LoadTablesAsync();
        };
        _mineOnlyButton.Click += async (_, _) =>
        {
            _mineOnly = !_mineOnly;
            ShowMineOnly();
            await _settings!.SetAsync(SettingKeys.FloorMineOnly(_user.Id), _mineOnly ? "1" : "0");
            await LoadTablesAsync();
        };

        // A till and the phone can set a table to "on the phone", and a call or
        // a QR order can arrive at any time. So the screen listens, and what
        // changed a table at one of them shows at the other.
        Action redraw = () => Dispatcher.UIThread.Post(() => _ = LoadTablesAsync());
        var called = new EventHandler((_, _) => redraw());
        var signal = services.GetService<FloorSignal>();
        var calls = services.GetService<TableCalls>();
        var qrOrders = services.GetService<QrOrders>();

        // Listened to only while the screen is shown — nothing to deliver to otherwise.
        AttachedToVisualTree += (_, _) =>
        {
            if (qrOrders is not null) qrOrders.Arrived += called;
            if (_locks is not null) _locks.Changed += redraw;
            if (signal is not null) signal.Changed += redraw;
            if (calls is not null) calls.Arrived += called;
            // A 30-second timer redraws even when no signal arrives; it is disposed on detach so
            // it does not keep running behind another screen.
            _tick = DispatcherTimer.Run(() => { _ = LoadTablesAsync(); return true; }, TimeSpan.FromSeconds(30));
            StartAsync();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            // A move or merge left half done would otherwise still be waiting when the screen is
            // shown again.
            if (_pick is not Pick.None) EndPick();
            // Unsubscribing the same delegate instances added on attach, so repeated attach and
            // detach leaves no duplicate handlers.
            if (_locks is not null) _locks.Changed -= redraw;
            if (signal is not null) signal.Changed -= redraw;
            if (calls is not null) calls.Arrived -= called;
            if (qrOrders is not null) qrOrders.Arrived -= called;
            _tick?.Dispose();
        };
    }

    async Task StartAsync()
    {
        // The first attach runs the full start-up; later attaches either apply changes made in
        // administration or just redraw.
        if (!_opened)
        {
            _opened = true;
            // One pass when the till starts: a sale left in hand before the
            // last shutdown is settled now.
            await Task.Run(() => ZalmeVex.Till.PaymentsLeftOpen.Settle(_services));
            // Ask the till what it is once and remember the answer.
            var info = _services.GetRequiredService<TerminalSettings>();
            _restaurant = info.IsRestaurant;
            _defaultScreenMode = info.DefaultScreenMode;
            await ReadSettingsAsync();
            await LoadSectionsAsync();
            await ShowMessagesAsync();
            // Today's notes are announced when the till opens.
            await DayMessages.AnnounceAsync(this, _services, _user);
            await LicenceNag.ShowAsync(this, _services, _user);
            if (await FloorPlanSync.OfferFromStratusAsync(this, _services, _dialogs, _user))
                await LoadSectionsAsync();

            if (OpenOnStart is { } take)
            {
                // The order's table opens once, straight away.
                OpenOnStart = null;
                await OpenAsync(take.TableId, take.Name);
            }
        }
        else if (_fromAdministration)
        {
            _fromAdministration = false;
            await AfterAdministrationAsync();
        }
        else
        {
            await LoadTablesAsync();
            await ShowMessagesAsync();
        }
    }

    /// <summary>
    /// Coming back from administration is where a change of mode or a
    /// changed screen setting shows up — both are read once at opening, so
    /// they cannot take effect on a till that was left sitting on this screen.
    /// </summary>
    async Task AfterAdministrationAsync()
    {
        var info = _services.GetRequiredService<TerminalSettings>();
        // A change between restaurant and another mode needs a different home screen, so the rest
        // of this method is skipped.
        if (info.IsRestaurant != _restaurant && MainWindow.Current is { } main)
        {
            main.ShowHome(_user);
            return;
        }
        if (!string.Equals(info.DefaultScreenMode, _defaultScreenMode, StringComparison.OrdinalIgnoreCase))
        {
            _defaultScreenMode = info.DefaultScreenMode;
            // Mode is toggled only when the new default differs from the mode in use.
            if (string.Equals(_defaultScreenMode, "Keyboard", StringComparison.OrdinalIgnoreCase) != _keyboardMode)
                ModeAsked?.Invoke();
        }
        await FloorPlanSync.BackUpAsync(_services);    // the floor plan may have been changed over there
        await ReadSettingsAsync();
        await LoadSectionsAsync();
        await ShowMessagesAsync();
    }

    async Task ReadSettingsAsync()
    {
        // _settings is taken with GetRequiredService, so it is set even though the field is
        // declared nullable.
        _newTable.IsVisible = await _settings.GetBoolAsync("tables.users_can_create", false);
        _seeOtherAmounts = await _settings.GetBoolAsync("tables.waiters_see_other_amounts", true);
        _timers = await FloorTimerSettings.ReadAsync(_settings);
        var wait = await _settings.GetAsync("floor.bill_wait_minutes");
        // A missing, unparsable or negative value falls back to 20 minutes; 0 is accepted.
        _billWaitMinutes = int.TryParse(wait, out var w) && w >= 0 ? w : 20;
        _mineOnly = await _settings.GetBoolAsync(SettingKeys.FloorMineOnly(_user.Id), false);
        var view = await _settings.GetAsync("floor.view");
        _planView = string.Equals(view, "Plan", StringComparison.OrdinalIgnoreCase);
        _showTakings = await _settings.GetBoolAsync("floor.show_takings", true);
        _showHeat = await _settings.GetBoolAsync("floor.show_heat", true);
        // With heat hidden, the heat view is also switched off so it cannot stay active with no
        // button to leave it.
        if (!_showHeat) _heatDays = 0;
        _takingsButton.IsVisible = _showTakings;
        _heatButton.IsVisible = _showHeat && _user.IsSupervisor;
        // Plan editing is offered only to a supervisor, in plan view, with a plan store, and on a
        // till that is not a client.
        _editPlan.IsVisible = _planView && _user.IsSupervisor && _plan is not null
            && !string.Equals(_services.GetRequiredService<TerminalSettings>().Role, "Client", StringComparison.OrdinalIgnoreCase)
            && _services.GetService<TillOptions>() is not { Client: not null };
        ShowHeatButton();
        ShowMineOnly();
    }

    async Task ShowMessagesAsync()
    {
        var today = await DayMessages.TodayAsync(_services);
        _messages.Text = today.Count == 0 ? ""
            : "📢  " + string.Join("   ·   ", today.Select(m => m.Text));
        if (_messages.Parent is Control banner) banner.IsVisible = today.Count > 0;
    }

    public bool OnKey(Key key, KeyModifiers modifiers = KeyModifiers.None)
    {
        switch (key)
        {
            case Key.F2: OpenAsync(null, string.Empty); return true;
            case Key.F3 when _newTable.IsVisible: NewTableAsync(); return true;
            case Key.F4: ClosedBillsAsync(); return true;
            case Key.F6: OpenBillsAsync(); return true;
            case Key.F7: StartPick(); return true;
            case Key.Escape when _pick is not Pick.None: EndPick(); return true;
            case Key.F9: ModeAsked?.Invoke(); return true;
            default: return false;
        }
    }

    /// <summary>
    /// The sections as buttons at the top. The first one is chosen and its
    /// tables drawn below.
    /// </summary>
    async Task LoadSectionsAsync()
    {
        var sections = await _masterData.GetSectionsAsync();
        // Empty the strip and build again — adding each time would stack the
        // same sections again.
        foreach (var (_, button) in _sectionButtons) _sections.Children.Remove(button);
        _sectionButtons.Clear();

        for (var i = 0; i < sections.Count; i++)
        {
            var section = sections[i];
            var tab = new Tap(section.Name, null, TapKind.Quiet, null, 16) { MinWidth = 170, Height = 52 };
            tab.Click += async (_, _) =>
            {
                _sectionId = section.Id;
                HighlightSection();
                await LoadTablesAsync();
            };
            _sectionButtons.Add((section.Id, tab));
            // Inserted by index so the sections come first, before the fixed buttons, in store
            // order.
            _sections.Children.Insert(i, tab);
        }

        // Whatever was chosen before stays chosen if it has not been taken away.
        if (_sectionId == Guid.Empty || sections.All(s => s.Id != _sectionId))
            _sectionId = sections.Count > 0 ? sections[0].Id : Guid.Empty;

        HighlightSection();
        await LoadTablesAsync();
    }

    void HighlightSection()
    {
        foreach (var (id, button) in _sectionButtons)
            button.Kind = id == _sectionId ? TapKind.Selected : TapKind.Quiet;
    }

    void ShowMineOnly()
    {
        _mineOnlyButton.Kind = _mineOnly ? TapKind.Selected : TapKind.Quiet;
    }

    public async Task LoadTablesAsync()
    {
        // Re-entry guard: a redraw asked for while one is running only sets _reloadAgain and
        // returns, so at most one ReloadTablesAsync is ever in flight and the running pass repeats
        // once for all requests that came in meanwhile.
        if (_reloading) { _reloadAgain = true; return; }
        _reloading = true;
        try
        {
            // Anything that changed while this pass ran gets one more afterwards.
            do { _reloadAgain = false; await ReloadTablesAsync(); }
            while (_reloadAgain);
            // What another till has said lands as notices on this screen.
            try
            {
                var said = await _notices.CheckAsync();
                if (said is { Count: > 0 })
                {
                    _noticeLines.AddRange(said.Select(n => n.Text));
                    // Keeps only the last three notice lines: with five lines held, the first two
                    // are dropped; with three or fewer, Math.Max clamps the count to zero and
                    // nothing is removed.
                    _noticeLines.RemoveRange(0, Math.Max(0, _noticeLines.Count - 3));
                    // Marks are by table name, not id, so every table with that name in any
                    // section gets the flag until the bar is tapped or the table is opened.
                    foreach (var note in said) _marked.UnionWith(note.Tables);
                    ShowNotices();
                    // Repaint now the call's there, not on the next tick.
                    await ReloadTablesAsync();
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or HttpRequestException)
            {
                // No notices this time — the floor still shows.
                Serilog.Log.Debug(ex, "Table notices not read");
            }
        }
        finally { _reloading = false; }
    }

    async Task ReloadTablesAsync()
    {
        if (_sectionId == Guid.Empty) return;
        (Guid Id, string Name, TableState State, string Sub, FloorAlert Alert, bool Called, bool Faded)[] tables;
        // With no memo store, an empty dictionary stands in, so every lookup below finds no memo.
        var memos = _memos is null ? new() : (await _memos.GetAllAsync()).ToDictionary(m => m.TableId);
        var calls = await FloorText.CallsAsync(_services);
        // What the kitchen has said about each bill on this screen — read once
        // for all of them, not once a table the way it is on the bill itself.
        var open = await _documents.GetOpenAsync();
        var kitchen = await FloorText.KitchenMarksAsync(_services, open);
        var now = _services.GetRequiredService<IClock>().Now;
        // The open bills by table, the longest-waiting first.
        var byTable = open.Where(o => o.TableId is not null)
            .GroupBy(o => o.TableId!.Value).ToDictionary(g => g.Key, g => g.OrderBy(o => o.OpenedAt).ToList());
        // The grid is the fallback: when the section has no plan, or plan view is off, the tables
        // are drawn as tiles instead.
        if (_planView && await LoadPlanAsync(byTable, memos, calls, kitchen, now))
        {
            _grid.IsVisible = false;
            _floor.IsVisible = true;
            return;
        }
        _floor.IsVisible = false;
        _grid.IsVisible = true;

        tables = (await _masterData.GetTablesAsync(_sectionId))
            .Select(table =>
            {
                // A table with no open bill leaves mineAndOthers null, and the FloorText helpers
                // take null as a free table.
                byTable.TryGetValue(table.Id, out var mineAndOthers);
                memos.TryGetValue(table.Id, out var memo);
                var called = calls.TryGetValue(table.Id, out var c);
                var booked = kitchen.TryGetValue(table.Id, out var k);
                return (table.Id, table.Name,
                    StateOf(table.Id, mineAndOthers),
                    Mark(table.Name, called ? c : booked ? k.Mark : FloorText.TileSubtitle(mineAndOthers, memo, _user, _seeOtherAmounts)),
                    FloorText.AlertOf(mineAndOthers, now, _timers, _billWaitMinutes), called || (booked && k.Alarm),
                    Faded(mineAndOthers));
            }).ToArray();

        // Tiles are made once for each table, not remade whenever a change comes in.
        var layoutNow = _sectionId + "|" + string.Join("|", tables.Select(t => t.Id));
        // The tiles are rebuilt only when the section, the set or order of tables, or the child
        // count changes; otherwise the existing tiles are updated in place, so a tile keeps its
        // handlers and is not recreated on every 30-second tick.
        if (layoutNow != _gridLayout || _tables.Children.Count != tables.Length)
        {
            _gridLayout = layoutNow;
            _tiles.Clear();
            _tables.Children.Clear();
            foreach (var t in tables)
            {
                // Copies into locals so each tile's handlers capture their own table rather than
                // the loop variable.
                var id = t.Id; var name = t.Name;
                var tap = TableTile.Create(t.Name, t.Sub, null, t.State, t.Alert, t.Called);
                tap.Click += (_, _) => OpenAsync(id, name);
                tap.Held += (_, _) => _ = HoldAsync(id, name);
                _tables.Children.Add(tap);
                _tiles[id] = (tap, string.Empty);
            }
        }
        foreach (var t in tables)
        {
            var (tap, showing) = _tiles[t.Id];
            // The tile's signature; Update runs only when it differs from what was last drawn.
            // ShowOpening clears it to empty, so the next pass always redraws that tile.
            var text = $"{t.Name};{t.State};{t.Sub};{t.Alert};{t.Called}";
            if (text != showing) { TableTile.Update(tap, t.Name, t.Sub, null, t.State, t.Alert, t.Called); _tiles[t.Id] = (tap, text); }
            // Opacity is set on every pass because Faded is not part of the signature, and
            // switching "mine only" changes it without changing anything else.
            tap.Opacity = t.Faded ? 0.35 : 1;
        }
    }

    void ShowNotices()
    {
        _noticeBar.IsVisible = _noticeLines.Count > 0;
        _noticeText.Text = _noticeLines.Count == 0 ? ""
            : "⚑  " + string.Join(Environment.NewLine + "⚑  ", _noticeLines) + "      (допрете за да исчезне)";
    }

    string Mark(string tableName, string text)
        => _marked.Contains(tableName) ? "⚑ " + text : text;

    // So the tap is felt straight away: the bill being read is shown in place
    // of the table's own line until the reload has finished.
    void ShowOpening(Guid tableId)
    {
        if (!_tiles.TryGetValue(tableId, out var tile)) return;
        // Clearing the stored signature makes the next reload overwrite this temporary "opening"
        // text even if the table's real state has not changed.
        TableTile.Update(tile.Control, TableTile.NameOf(tile.Control), "се отвора…", null, TableState.Mine, FloorAlert.None, false);
        _tiles[tableId] = (tile.Control, string.Empty);
    }

    // A table held at another device shows as on the phone, whoever's bill it is.
    TableState StateOf(Guid tableId, List<OpenDocumentInfo>? bills)
        => _locks?.HeldByOther(tableId, _locks.Device) is { }
            ? TableState.OnPhone
            : FloorText.StateOf(bills, _user.Id);

    bool Faded(List<OpenDocumentInfo>? bills)
        => _mineOnly && bills is { Count: > 0 } && bills.All(o => o.OwnerUserId != _user.Id);

    /// <summary>
    /// Draws the tables of the section ready for this plan: at their coordinates
    /// and size when a table has been placed on the plan — otherwise laid out
    /// automatically. A section with neither image nor placed table has no plan at all.
    /// </summary>
    async Task<bool> LoadPlanAsync(
        Dictionary<Guid, List<OpenDocumentInfo>> byTable,
        Dictionary<Guid, TableMemo> memos,
        Dictionary<Guid, string> calls,
        Dictionary<Guid, (string Mark, bool Alarm)> kitchen, DateTime now)
    {
        if (_plan is null) return false;
        var section = await _plan.GetSectionAsync(_sectionId);
        var tables = await _plan.GetTablesAsync(_sectionId);
        if (section is null || (!section.HasImage && !tables.Any(t => t.IsPlaced))) return false;
        var types = await _plan.GetTypesAsync();
        // A table that has not been put anywhere yet goes in beside the ones already there.
        var placed = FloorAutoLayout.Place(tables, section.Aspect);
        // The takings per table, for the heat view.
        _heat = await FloorHeat.ReadAsync(_services, _heatDays);
        // The largest takings among all tables, used to scale each table's heat; with no takings
        // it is 0 rather than an exception from Max on an empty sequence.
        var hottest = _heat.Values.Select(t => t.Total.Minor).DefaultIfEmpty(0L).Max();
        var heat = _heatDays > 0;
        _floor.RoomImage = _pictures.File(section.ImageFile);
        _floor.RoomAspect = section.Aspect;
        _floor.FloorHex = await FloorColours.ReadAsync(_settings, _sectionId);
        var objects = (await _plan.GetObjectsAsync(_sectionId)).Select(o => new PlanItem
        {
            Id = o.Id, Decor = o.Kind,
            X = o.X / 10000.0, Y = o.Y / 10000.0,
            Width = o.Width / 10000.0, Height = o.Height / 10000.0,
            Shape = o.Shape, Rotation = o.Rotation,
            Picture = _pictures.File(o.ImageFile),
            Fill = string.IsNullOrEmpty(o.Color) || !Color.TryParse(o.Color, out var c) ? null : c,
            Text = o.Text
        });
        _floor.SetItems(objects.Concat(placed.Select(table =>
        {
            byTable.TryGetValue(table.Id, out var open);
            memos.TryGetValue(table.Id, out var memo);
            var type = table.TypeId is { } typeId ? types.FirstOrDefault(t => t.Id == typeId) : null;
            // Whether the table has at least one open bill; it decides whether the
            // memo shows as a note (bill open) or as a reservation (table free).
            var billOpen = open is { Count: > 0 };
            kitchen.TryGetValue(table.Id, out var mark);
            _heat.TryGetValue(table.Id, out var spent);

            // Outside heat view the item shows the live bill state. In heat view every table is
            // drawn as Free with takings instead of bill state, so only calls and kitchen marks
            // still show live.
            if (!heat)
                return new PlanItem
                {
                    Id = table.Id, Name = table.Name,
                    X = (table.X ?? 5000) / 10000.0, Y = (table.Y ?? 5000) / 10000.0,
                    Width = table.EffectiveWidth / 10000.0, Height = table.EffectiveHeight / 10000.0,
                    Shape = table.Shape, Rotation = table.Rotation,
                    Picture = _pictures.File(type?.ImageFile),
                    State = StateOf(table.Id, open),
                    Badge = FloorText.BadgeOf(open, now, _user, _seeOtherAmounts),
                    Alert = FloorText.AlertOf(open, now, _timers, _billWaitMinutes),
                    SubCaption = _marked.Contains(table.Name) ? "⚑ " + FloorText.SubCaptionOf(open) : FloorText.SubCaptionOf(open),
                    HasNote = billOpen && !string.IsNullOrWhiteSpace(memo?.Note),
                    Reservation = !billOpen && memo is { IsReserved: true } ? FloorText.ReservationOf(memo) : null,
                    Call = calls.GetValueOrDefault(table.Id),
                    Kitchen = mark.Mark, KitchenAlarm = mark.Alarm,
                    Faded = Faded(open)
                };

            return new PlanItem
            {
                Id = table.Id, Name = table.Name,
                X = (table.X ?? 5000) / 10000.0, Y = (table.Y ?? 5000) / 10000.0,
                Width = table.EffectiveWidth / 10000.0, Height = table.EffectiveHeight / 10000.0,
                Shape = table.Shape, Rotation = table.Rotation,
                Picture = _pictures.File(type?.ImageFile),
                State = TableState.Free,
                Badge = FloorHeat.BadgeOf(spent),
                SubCaption = FloorHeat.BillsOf(spent),
                Heat = FloorHeat.HeatOf(spent, hottest),
                Call = calls.GetValueOrDefault(table.Id),
                Kitchen = mark.Mark, KitchenAlarm = mark.Alarm
            };
        })));
        return true;
    }

    async Task OpenAsync(Guid? tableId, string tableName)
    {
        // _busy keeps a second tap from opening another bill or dialog while one is still running.
        if (_busy) return;

        if (_pick is not Pick.None)
        {
            // During a pick, tapping a table completes the pick; quick sale (no table) cancels it.
            if (tableId is { } taken) await PickedAsync(taken, tableName);
            else EndPick();
            return;
        }

        _busy = true;
        // What was tapped says so on its tile at once, before the bill is read.
        if (tableId is { } tapped) { _marked.Remove(tableName); ShowOpening(tapped); }
        var opening = new TableOpening(_services, _dialogs, _user);
        // A bill handed over is released by whoever takes it.
        var handedOn = false;
        try
        {
            if (await opening.OpenAsync(this, tableId, tableName) is { } order)
            {
                handedOn = true;
                // Whoever receives the order is given Release to call when the order is done, so
                // the table stays held until then.
                OrderOpened?.Invoke(order, opening.Release);
            }
        }
        catch (Exception ex) { await _dialogs.InformAsync(this, ex.Message); }
        finally { _busy = false; }
        // This also runs after an exception, so a failed open still releases the table.
        if (!handedOn)
        {
            opening.Release();   // a cancelled or refused order gives the table back
            await LoadTablesAsync();
        }
    }

    /// <summary>Holding a table gives it up, moves the bill, or combines a clear
    /// table with one that has a bill — each asked about, like the buttons on it.</summary>
    async Task HoldAsync(Guid tableId, string tableName)
    {
        if (_busy) return;
        _busy = true;
        TableActionOutcome outcome;
        try { outcome = await new TableActions(_services, _dialogs, _user).HoldAsync(this, tableId, tableName); }
        catch (Exception ex) { await _dialogs.InformAsync(this, ex.Message); outcome = TableActionOutcome.None; }
        finally { _busy = false; }
        // Opening is done after _busy is cleared, because OpenAsync returns at once while _busy is
        // set.
        if (outcome == TableActionOutcome.Opened) { await OpenAsync(tableId, tableName); return; }
        // The bill is carried to the next table tapped.
        if (outcome == TableActionOutcome.Carried) { Carry(tableId, tableName); return; }
        // Tells the other devices to redraw, because a hold may have changed a table.
        _services.GetService<FloorSignal>()?.Raise();
        await LoadTablesAsync();
    }

    async Task DropAsync(PlanItem from, PlanItem to)
    {
        if (_busy) return;
        _busy = true;
        try
        {
            await new TableActions(_services, _dialogs, _user).DropAsync(this, from.Id, from.Name, to.Id, to.Name);
        }
        catch (Exception ex) { await _dialogs.InformAsync(this, ex.Message); }
        finally { _busy = false; }
        _services.GetService<FloorSignal>()?.Raise();
        await LoadTablesAsync();
    }

    /// <summary>
    /// Starts the move: the next table tapped is handled as if it had been held.
    /// </summary>
    void StartPick()
    {
        if (_busy) return;
        _pick = Pick.Source;
        _moveKey.Kind = TapKind.Selected;
        MainWindow.Current?.Bar.ShowNotice("Допрете ја масата што ја преместувате, спојувате или предавате · Esc: откажи");
    }

    /// <summary>
    /// Carries the bill to wherever the next table is tapped, the same in either
    /// view: it moves, combines if the place has others, or is handed over — the
    /// same prompts as anywhere else.
    /// </summary>
    void Carry(Guid tableId, string tableName)
    {
        _pick = Pick.Target;
        _carried = (tableId, tableName);
        _moveKey.Kind = TapKind.Selected;
        MainWindow.Current?.Bar.ShowNotice($"Допрете ја масата каде оди „{tableName}“ — слободна: премести, зафатена: спои · Esc: откажи");
    }

    void EndPick()
    {
        _pick = Pick.None;
        _moveKey.Kind = TapKind.Quiet;
        MainWindow.Current?.Bar.ShowNotice(null);
    }

    async Task PickedAsync(Guid tableId, string tableName)
    {
        // The pick state is read before EndPick resets it.
        var asking = _pick;
        var carried = _carried;
        EndPick();

        if (asking == Pick.Source)
        {
            await HoldAsync(tableId, tableName);
            return;
        }

        // Dropping the bill back on its own table does nothing.
        if (tableId == carried.Id) return;      // back up where it came from

        _busy = true;
        try
        {
            await new TableActions(_services, _dialogs, _user).DropAsync(this, carried.Id, carried.Name, tableId, tableName);
        }
        catch (Exception ex) { await _dialogs.InformAsync(this, ex.Message); }
        finally { _busy = false; }
        _services.GetService<FloorSignal>()?.Raise();
        await LoadTablesAsync();
    }

    async Task TappedAsync(PlanItem item)
    {
        if (_pick is not Pick.None) { await PickedAsync(item.Id, item.Name); return; }

        // In the heat view a tap tells the table's takings rather than opening it.
        if (_heatDays > 0)
        {
            _heat.TryGetValue(item.Id, out var spent);
            await _dialogs.InformAsync(this, FloorHeat.Describe(item.Name, _heatDays, spent));
            return;
        }
        await OpenAsync(item.Id, item.Name);
    }

    void ShowHeatButton()
    {
        _heatButton.Label = FloorHeat.ButtonText(_heatDays);
        _heatButton.Kind = _heatDays == 0 ? TapKind.Quiet : TapKind.Selected;
    }

    async Task ClosedBillsAsync()
    {
        if (_busy) return;
        _busy = true;
        try { await DialogLayer.Current.ShowAsync<string>(new ClosedBillsDialog(_services, _user)); }
        finally { _busy = false; }
        await LoadTablesAsync();
    }

    async Task OpenBillsAsync()
    {
        if (_busy) return;
        _busy = true;

        Document? order = null;
        try
        {
            var chosen = await DialogLayer.Current.ShowAsync<OpenDocumentInfo>(new OpenBillsDialog(_services, _user));
            if (chosen is not null) order = await _documents.GetAsync(chosen.Id);
        }
        finally { _busy = false; }

        // The order is passed on after _busy is cleared; its release only raises the floor signal,
        // since no table lock was taken here.
        if (order is not null)
        {
            OrderOpened?.Invoke(order, () => _services.GetService<FloorSignal>()?.Raise());
            return;
        }
        _services.GetService<FloorSignal>()?.Raise();
        await LoadTablesAsync();
    }

    async Task TakingsAsync()
    {
        if (_busy) return;
        _busy = true;
        try
        {
            var overlay = DialogLayer.Current;
            var view = await ShiftClosing.TakingsAsync(_services, _user);
            await overlay.ShowAsync<string>(new TakingsDialog(view));
        }
        finally { _busy = false; }
    }

    async Task LogoutAsync()
    {
        if (_busy) return;
        _busy = true;
        bool leave;
        try
        {
            leave = await ShiftClosing.RunAsync(this, _services, _dialogs, _user, async caption =>
                (await DialogLayer.Current.ShowAsync<CashCountAnswer>(new CashCountDialog(caption)))!);
        }
        catch (Exception ex)
        {
            await _dialogs.InformAsync(this, ex.Message);
            leave = false;
        }
        finally { _busy = false; }

        if (leave) LoggedOut?.Invoke();
    }

    async Task NewTableAsync()
    {
        var tableConfig = _services.GetService<ITableConfigStore>();
        // Needs a table config store and a chosen section; otherwise the key does nothing.
        if (tableConfig is null || _sectionId == Guid.Empty) return;

        var name = string.Empty;
        while (true)
        {
            var typed = await _dialogs.TextAsync(this, "Нова маса", "Име на новата маса", name, 40, false);
            // A null from the dialog means cancel. A taken name reopens the dialog with the typed
            // text filled in.
            if (typed is null) return;

            name = typed.Trim();
            if (!await tableConfig.NameIsTakenAsync(name)) break;
            await _dialogs.InformAsync(this, $"Масата „{name}“ веќе постои.");
        }

        var created = await tableConfig.CreateAsync(_sectionId, name, false);
        await OpenAsync(created.Id, created.Name);
    }

    static readonly (TableState State, string Label)[] Legend =
    [
        (TableState.Free, "слободна"),
        (TableState.Mine, "моја"),
        (TableState.WaitingForPayment, "сметка дадена"),
        (TableState.OccupiedByOther, "друг келнер"),
        (TableState.OnPhone, "на телефон")
    ];

    private static Control LegendPanel()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        panel.Margin = new Thickness(12, 0, 20, 0);
        foreach (var (state, label) in Legend)
        {
            var entry = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            entry.Children.Add(new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(3), Background = FloorPlanView.Colour(state), BorderBrush = Ui.Line, BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center });
            entry.Children.Add(Ui.Text(label, 14, Ui.Muted, FontWeight.Normal));
            panel.Children.Add(entry);
        }
        return panel;
    }
}
