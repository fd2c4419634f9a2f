using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Till;


namespace ZalmeVex.Avalonia.Screens;

/// <summary>
/// The floor of the place, one tab per section, where a guest picks the table to sit at.
/// </summary>
public sealed class LoginRoom : Grid
{
    public event Action<PickedTable>? Picked;
    public event Action? DimTapped;

    private readonly IMasterDataStore _masterData;
    private readonly IDocumentStore _documents;
    private readonly IFloorPlanStore? _plan;
    private readonly ISettingsStore? _settings;
    private readonly ImageStore _pictures = new(AppPaths.FloorFolder);
    private readonly StackPanel _tabs;
    private readonly List<(Guid Id, Tap Button)> _tabButtons = new();
    private readonly FloorPlanView _floor;
    private readonly WrapPanel _tiles;
    private readonly ScrollViewer _grid;
    private readonly DimLayer _dim;
    private Guid _sectionId;
    private bool _planView;
    private bool _reloading;
    private bool _reloadAgain;
    private IDisposable? _tick;
    private const double TakenAlpha = 0.55;

    public LoginRoom(IServiceProvider services)
    {
        _masterData = services.GetRequiredService<IMasterDataStore>();
        _documents = services.GetRequiredService<IDocumentStore>();
        _plan = services.GetService<IFloorPlanStore>();
        _settings = services.GetService<ISettingsStore>();
        Background = Ui.Page;
        RowDefinitions = new RowDefinitions("Auto,*");
        _tabs = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        _tabs.Children.Add(Legend());
        Children.Add(new Border { Background = Ui.White, Padding = new global::Avalonia.Thickness(12, 8), Child = _tabs });
        _grid = new ScrollViewer { Content = _tiles = new WrapPanel { Margin = new global::Avalonia.Thickness(14) } };
        Grid.SetRow(_grid, 1);
        Children.Add(_grid);

        // The plan wears the guest's fingerprint, so it is the same picture he walks in on.
        _floor = new FloorPlanView { IsVisible = false, FadedAlpha = TakenAlpha };
        Grid.SetRow(_floor, 1);
        Children.Add(_floor);

        // A seat you promise must not be reachable: the floor under the sheet goes dark,
        // one hole around that seat, and nothing else will open until the sheet closes.
        _dim = new DimLayer { IsVisible = false };
        Grid.SetRow(_dim, 1);
        Children.Add(_dim);

        _floor.TableTapped += item =>
        {
            // Decor items are not seats, and no seat can be picked while the dim is showing.
            if (!item.Decor.HasValue && !_dim.IsVisible) Picked?.Invoke(new PickedTable(item.Id, item.Name, _sectionId));
        };
        _dim.PointerPressed += (_, e) =>
        {
            // The press is marked handled so it stops at the dim and never reaches a seat
            // underneath. The owner of the sheet decides what a tap on the dim means.
            e.Handled = true;
            DimTapped?.Invoke();
        };

        // The owner's dashboard can move tables about while this page is open,
        // so: re-read as soon as anything says it moved, and once a while besides.
        var redraw = () => Dispatcher.UIThread.Post(() => _ = ReloadAsync());
        var signal = services.GetService<FloorSignal>();
        AttachedToVisualTree += (_, _) =>
        {
            // Subscriptions and the timer live only while the page is in the visual tree.
            // Detaching undoes both, so a removed page does not keep reloading. A later attach
            // sets them up again.
            if (signal is not null) signal.Changed += redraw;
            // Returning true keeps the timer repeating every 15 seconds until it is disposed.
            _tick = DispatcherTimer.Run(() => { _ = ReloadAsync(); return true; }, TimeSpan.FromSeconds(15));
        };
        DetachedFromVisualTree += (_, _) =>
        {
            if (signal is not null) signal.Changed -= redraw;
            _tick?.Dispose();
        };
    }

    public bool IsDimmed => _dim.IsVisible;

    public async Task LoadAsync()
    {
        _planView = _settings is not null
            && string.Equals(await _settings.GetAsync("floor.view"), "Plan", StringComparison.OrdinalIgnoreCase);
        // Only the section tabs are removed. The legend built in the constructor stays.
        foreach (var (_, button) in _tabButtons) _tabs.Children.Remove(button);
        _tabButtons.Clear();
        var sections = await _masterData.GetSectionsAsync();
        for (var i = 0; i < sections.Count; i++)
        {
            var section = sections[i];
            var tab = new Tap(section.Name) { Width = 190, Height = 56 };
            tab.Click += async (_, _) =>
            {
                _sectionId = section.Id;
                Highlight();
                await ReloadAsync();
            };
            _tabButtons.Add((section.Id, tab));
            // Inserting at i keeps the tabs in section order ahead of the legend.
            _tabs.Children.Insert(i, tab);
        }
        // The first section is selected by default. With no sections the id stays as it was.
        if (sections.Count > 0) _sectionId = sections[0].Id;
        Highlight();
        await ReloadAsync();
    }

    private void Highlight()
    {
        foreach (var (id, button) in _tabButtons)
            button.Kind = id == _sectionId ? TapKind.Primary : TapKind.Default;
    }

    // The promise and the sheet's own re-read can land at the same moment, so a reload
    // asked for while one is drawing runs once more after it.
    public async Task ReloadAsync()
    {
        // All callers run on the UI thread, so these plain flags need no lock. A reload asked for
        // mid-draw only sets _reloadAgain, and the loop below draws once more. However many
        // requests pile up, they cost one extra pass.
        if (_reloading) { _reloadAgain = true; return; }
        _reloading = true;
        try { do { _reloadAgain = false; await DrawAsync(); } while (_reloadAgain); }
        finally { _reloading = false; }
    }

    private async Task DrawAsync()
    {
        // Nothing is redrawn while the dim is up, so the hole stays over the tile or table it was
        // cut for. Undim asks for the reload that was skipped. An empty section id means LoadAsync
        // found no sections, so there is nothing to draw.
        if (_sectionId == Guid.Empty || _dim.IsVisible) return;
        var open = await _documents.GetOpenAsync();
        var taken = open.Where(o => o.TableId is not null).Select(o => o.TableId!.Value).ToHashSet();
        // The plan is used only when DrawPlanAsync says it drew something. Otherwise the same call
        // falls through to the tile grid.
        if (_planView && await DrawPlanAsync(taken)) { _grid.IsVisible = false; _floor.IsVisible = true; return; }
        _floor.IsVisible = false;
        _grid.IsVisible = true;
        _tiles.Children.Clear();
        foreach (var table in await _masterData.GetTablesAsync(_sectionId))
        {
            var tile = Tile(table.Name, taken.Contains(table.Id));
            // Dim finds the tile for a picked table through this tag.
            tile.Tag = table.Id;
            var picked = new PickedTable(table.Id, table.Name, _sectionId);
            ((Tap)tile.Children[0]).Click += (_, _) => Picked?.Invoke(picked);
            _tiles.Children.Add(tile);
        }
    }

    // False = the section has no picture and no placed table, which is the same ask as having
    // no plan at all, so the daily grid stays exactly as it was.
    private async Task<bool> DrawPlanAsync(HashSet<Guid> taken)
    {
        if (_plan is null) return false;
        var section = await _plan.GetSectionAsync(_sectionId);
        var tables = await _plan.GetTablesAsync(_sectionId);
        // A section with no picture and no placed table returns false, and the grid is shown
        // instead.
        if (section is null || (!section.HasImage && !tables.Any(t => t.IsPlaced))) return false;
        var types = await _plan.GetTypesAsync();
        var placed = FloorAutoLayout.Place(tables, section.Aspect);
        _floor.RoomImage = _pictures.File(section.ImageFile);
        _floor.RoomAspect = section.Aspect;
        _floor.FloorHex = await FloorColours.ReadAsync(_settings, _sectionId);
        var decor = (await _plan.GetObjectsAsync(_sectionId)).Select(o => new PlanItem
        {
            Id = o.Id, Decor = o.Kind,
            X = o.X / 10000d, Y = o.Y / 10000d, Width = o.Width / 10000d, Height = o.Height / 10000d,
            Shape = o.Shape, Rotation = o.Rotation,
            Picture = _pictures.File(o.ImageFile),
            Fill = string.IsNullOrEmpty(o.Color) || !global::Avalonia.Media.Color.TryParse(o.Color, out var colour) ? null : colour,
            Text = o.Text
        });
        // Stored positions and sizes are in ten-thousandths of the room, so 2500 becomes 0.25. A
        // table with no stored X or Y lands at 5000, which is 0.5, the centre.
        _floor.SetItems(decor.Concat(placed.Select(table => new PlanItem
        {
            Id = table.Id, Name = table.Name,
            X = (table.X ?? 5000) / 10000d, Y = (table.Y ?? 5000) / 10000d,
            Width = table.EffectiveWidth / 10000d, Height = table.EffectiveHeight / 10000d,
            Shape = table.Shape, Rotation = table.Rotation,
            Picture = _pictures.File(types.FirstOrDefault(t => t.Id == table.TypeId)?.ImageFile),
            // Seats an open order is holding keep the stamp and dim.
            State = taken.Contains(table.Id) ? TableState.Taken : TableState.Free,
            Faded = taken.Contains(table.Id)
        })));
        return true;
    }

    /// Draws the dim before the sheet exists, so the click can never reach a seat underneath.
    public Rect? Dim(Guid? picked)
    {
        Rect? hole = null;
        if (picked is { } id)
        {
            if (_floor.IsVisible && _floor.Items.FirstOrDefault(i => i.Id == id && i.Decor is null) is { } item)
                hole = PlanBounds(item).Inflate(12);
            else if (_grid.IsVisible &&
                     _tiles.Children.FirstOrDefault(t => t.Tag is Guid g && g == id) is { } tile &&
                     tile.TranslatePoint(new Point(0, 0), this) is { } at)
                hole = new Rect(at, tile.Bounds.Size).Inflate(-4);
        }
        // The hole is in row-1 coordinates inside our own geometry, so step back up a row.
        _dim.Hole = hole?.Translate(new Vector(0, -RowTop));
        _dim.IsVisible = true;
        // IsVisible already triggers a redraw on first showing. InvalidateVisual also repaints
        // when the dim is already up and only the hole moved.
        _dim.InvalidateVisual();
        return hole;
    }

    public void Undim()
    {
        // Calling this when the dim is not up does nothing and starts no reload.
        if (!_dim.IsVisible) return;
        _dim.IsVisible = false;
        _dim.Hole = null;
        // A promised seat stops being a table in the background, so the colours have to follow.
        _ = ReloadAsync();
    }

    private double RowTop => _floor.IsVisible ? _floor.Bounds.Top : _grid.Bounds.Top;

    // Mirror of the floor plan's own layout, so the hole lines up with the table under it.
    private Rect PlanBounds(PlanItem item)
    {
        // Positions and sizes are measured differently. The centre is a fraction of the inner
        // width and height, each side inset by 12. Sizes scale by min(width, height * aspect). A
        // missing or non-positive aspect falls back to 16:9.
        var aspect = _floor.RoomAspect is <= 0 or double.NaN ? 16.0 / 9 : _floor.RoomAspect;
        var width = Math.Max(1, _floor.Bounds.Width - 24);
        var height = Math.Max(1, _floor.Bounds.Height - 24);
        var scale = Math.Min(width, height * aspect);
        var centre = new Point(_floor.Bounds.X + 12 + item.X * width, _floor.Bounds.Y + 12 + item.Y * height);
        var angle = item.Rotation * Math.PI / 180.0;
        var w = item.Width * scale;
        var h = item.Height * scale;
        // This is the axis-aligned box around the rotated table. For w=100, h=40 at 90°, bw=40 and
        // bh=100. At 45° both are about 99.
        var bw = Math.Abs(w * Math.Cos(angle)) + Math.Abs(h * Math.Sin(angle));
        var bh = Math.Abs(w * Math.Sin(angle)) + Math.Abs(h * Math.Cos(angle));
        return new Rect(centre.X - bw / 2, centre.Y - bh / 2, bw, bh);
    }

    private static Grid Tile(string name, bool taken)
    {
        var shell = new Grid { RowDefinitions = new RowDefinitions("12,*") };
        shell.Children.Add(new Border { Background = Ui.Line });
        var label = new TextBlock { Text = name, FontSize = 22, FontWeight = FontWeight.Bold, Foreground = Ui.Ink, HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center, TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis };
        Grid.SetRow(label, 1);
        shell.Children.Add(label);
        // The seal goes on the table's own flag, so it sits on the number a guest reads.
        var tile = new Grid { Width = 150, Height = 140, Margin = new global::Avalonia.Thickness(8) };
        tile.Children.Add(new Tap(shell, TapKind.Hero) { Opacity = taken ? TakenAlpha : 1 });
        // IsHitTestVisible is off so taps on the mark pass through to the tile's button.
        if (taken) tile.Children.Add(new TakenMark(2) { Width = 18, Height = 18, HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right, VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Top, Margin = new global::Avalonia.Thickness(0, 20, 8, 0), IsHitTestVisible = false });
        return tile;
    }

    // Not a warning wearing a red hat: the state of the place, named so a guest knows which
    // table is free and which one is already promised to somebody else.
    private static Control Legend()
    {
        var legend = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal, Spacing = 16, Margin = new global::Avalonia.Thickness(24, 0, 0, 0), VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center };
        foreach (var (taken, label) in new[] { (false, "слободна"), (true, "зафатена") })
        {
            var mark = new Grid { Width = 18, Height = 18, VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center };
            // Uses the same TakenAlpha as the tiles and the plan, so the legend swatch matches a
            // taken table.
            mark.Children.Add(new Border { CornerRadius = new global::Avalonia.CornerRadius(3), Background = Ui.Brush("#FAFBFC"), BorderBrush = Ui.Line, BorderThickness = new global::Avalonia.Thickness(1), Opacity = taken ? TakenAlpha : 1 });
            if (taken) mark.Children.Add(new TakenMark(0) { Width = 9, Height = 9 });
            var cell = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };
            cell.Children.Add(mark);
            cell.Children.Add(Ui.Text(label, 14, Ui.Muted));
            legend.Children.Add(cell);
        }
        return legend;
    }

    private sealed class TakenMark : Control
    {
        public TakenMark(double rim)
        {
            _rim = rim;
            Festive.Follow(this);
        }

        private readonly double _rim;

        public override void Render(global::Avalonia.Media.DrawingContext context)
        {
            var rect = new Rect(Bounds.Size);
            // When the holiday art draws the mark it replaces the plain red dot entirely.
            if (HolidayArt.DrawTakenMark(context, rect)) return;
            var radius = rect.Width / 2;
            context.DrawEllipse(Ui.Brush("#D32F2F"), _rim > 0
                ? new global::Avalonia.Media.Pen(Ui.White, _rim) : null, rect.Center, radius - _rim / 2, radius - _rim / 2);
        }
    }

    // One Control, one geometry with the hole excluded so it is a cut,
    // drawn on the same thread as the rest.
    private sealed class DimLayer : Control
    {
        public DimLayer() => Cursor = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Arrow);

        public Rect? Hole { get; set; }

        public override void Render(global::Avalonia.Media.DrawingContext context)
        {
            var bounds = Bounds;
            // The hole is cut out of the fill geometry rather than painted over it, so the table
            // under it stays fully visible.
            global::Avalonia.Media.Geometry geometry = new global::Avalonia.Media.RectangleGeometry(new Rect(bounds.Size));
            if (Hole is { } hole)
                geometry = new global::Avalonia.Media.CombinedGeometry(
                    global::Avalonia.Media.GeometryCombineMode.Exclude, geometry,
                    new global::Avalonia.Media.RectangleGeometry(hole, radiusX: 10, radiusY: 10));
            // An alpha of 0x9E leaves the floor faintly visible under the dim.
            context.DrawGeometry(new global::Avalonia.Media.SolidColorBrush(global::Avalonia.Media.Color.FromArgb(0x9E, 15, 22, 30)), null, geometry);
            if (Hole is { } lit)
                context.DrawRectangle(null, new global::Avalonia.Media.Pen(Ui.Blue, 4), lit, radiusX: 10, radiusY: 10);
        }
    }
}
