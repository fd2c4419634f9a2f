/*
 * Splits a document's active lines among guest columns, and whatever no guest claims stays on the
 * table. The only state is _guests, a list of per-guest maps from line id to quantity. The table
 * amount is never stored: it is each line's quantity minus what all guests hold. After changing
 * that state, callers run Rebuild, which recreates every chip and column and refreshes _targets,
 * the drop areas. Each chip tracks its own pointer gesture: a drag carries a ghost on the overlay
 * canvas and drops where it is released, while a short press moves one portion between the table
 * and the current guest. Confirming returns Guests unless WhyNotSplit gives a reason, which is
 * shown in a message dialog instead.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Dialogs;

/// <summary>
/// Сплит според гостите: на масата е сè што не е кај ниеден гостин, десно има колона
/// по гостин, а порциите се местат со влечење или со допир — секој допир преместува
/// една порција. Враќа по еден речник ставка→количина за секој гостин; празните
/// гости на крајот отпаѓаат.
/// </summary>
public sealed class GuestSplitDialog : Dialog<IReadOnlyList<IReadOnlyDictionary<Guid, decimal>>>
{
    /// <summary>
    /// The limit is kept in three places: the starting count is clamped to it, OnAdd refuses past
    /// it, and Rebuild disables the add button at it.
    /// </summary>
    private const int MaxGuests = 8;

    /// <summary>Влечењето почнува дури кога точката ќе се помести барем толку;
    /// помало поместување е допир.</summary>
    private const double DragDistance = 10;

    /// <summary>
    /// A copy of the active lines taken once here; every lookup by line id searches this list.
    /// </summary>
    private readonly List<DocumentLine> _lines;
    /// <summary>
    /// The list index is the guest number, and -1 stands for the table wherever a guest index is
    /// passed. Entries can drop to zero after a move, so readers filter on Value &gt; 0.
    /// </summary>
    private readonly List<Dictionary<Guid, decimal>> _guests;
    private readonly Grid _stage;
    private readonly Canvas _carried;
    /// <summary>
    /// Refilled by each Rebuild. The table side is added first with -1, then each guest column with
    /// its index.
    /// </summary>
    private readonly List<(Control Holder, int Guest)> _targets = [];
    private readonly DockPanel _tableSide;
    private readonly StackPanel _table;
    private readonly TextBlock _tableHeader;
    private readonly StackPanel _columns;
    private readonly Tap _add, _split;
    /// <summary>
    /// The guest that taps on table chips send portions to. Its header is drawn as Primary; it
    /// starts at guest 0.
    /// </summary>
    private int _current;

    public GuestSplitDialog(Document document) : base(width: 1240)
    {
        ArgumentNullException.ThrowIfNull(document);
        _lines = document.ActiveLines.ToList();
        // Two guests to start with, or as many as sit at the table, up to the limit.
        _guests = Enumerable.Range(0, Math.Clamp(document.Guests, 2, MaxGuests)).Select(_ => new Dictionary<Guid, decimal>()).ToList();
        _tableHeader = Ui.Text(string.Empty, 17, Ui.Ink, FontWeight.Bold);
        _table = new StackPanel { Spacing = 6, Margin = new Thickness(0, 8, 0, 0) };
        _tableSide = new DockPanel { Width = 320, Margin = new Thickness(0, 0, 12, 0) };
        DockPanel.SetDock(_tableHeader, Dock.Top);
        _tableSide.Children.Add(_tableHeader);
        _tableSide.Children.Add(new ScrollViewer { Content = _table });
        _columns = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        _add = new Tap("+ Гостин", null, TapKind.Default) { Width = 170, Height = 56 };
        _add.Click += OnAdd;
        _split = new Tap("Подели", null, TapKind.Default) { Width = 200, Height = 56 };
        _split.Click += OnOk;
        var cancel = new Tap("Откажи", "Esc", TapKind.Ghost) { Width = 170, Height = 56 };
        cancel.Click += OnCancel;
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0), Children = { _add, cancel, _split } };
        var title = Caption("Подели по гости");
        title.Margin = new Thickness(0, 0, 0, 12);
        var layout = new DockPanel { Height = BillListFrame.FitHeight(640) };
        DockPanel.SetDock(title, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);
        DockPanel.SetDock(_tableSide, Dock.Left);
        layout.Children.Add(title);
        layout.Children.Add(buttons);
        layout.Children.Add(_tableSide);
        layout.Children.Add(new ScrollViewer { Content = _columns, HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto });
        // The carried ghost is drawn above everything on the stage.
        _carried = new Canvas { IsHitTestVisible = false };
        _stage = new Grid { Children = { layout, _carried } };
        Child = _stage;
        AttachedToVisualTree += OnAttached;
        Rebuild();
    }

    /// <summary>Порциите по гостин; празните гости на крајот отпаѓаат.</summary>
    internal IReadOnlyList<IReadOnlyDictionary<Guid, decimal>> Guests
    {
        get
        {
            // Each guest becomes a new dictionary without zero entries. Only trailing empty guests
            // are removed, so an empty guest in the middle keeps the indices in place: [{}, {A:1},
            // {}] returns [{}, {A:1}].
            List<IReadOnlyDictionary<Guid, decimal>> list = _guests
                .Select(g => (IReadOnlyDictionary<Guid, decimal>)g
                    .Where(p => p.Value > 0).ToDictionary(p => p.Key, p => p.Value))
                .ToList();
            while (list.Count > 0 && list[^1].Count == 0) list.RemoveAt(list.Count - 1);
            return list;
        }
    }

    /// <summary>Зошто сплитот не може да продолжи; null кога може.</summary>
    internal string? WhyNotSplit
    {
        get
        {
            // One guest holding part of the lines while the rest stay on the table counts as a
            // valid split. It is refused only when that single guest holds everything.
            int used = Guests.Count(g => g.Count > 0);
            if (used == 0)
                return "Ставете ставки на гостите: влечете ги или изберете гостин и допирајте ставки.";
            return used == 1 && _lines.All(l => Unclaimed(l) <= 0)
                ? "Сите ставки се на еден гостин — нема што да се дели." : null;
        }
    }

    /// <summary>
    /// from and to are guest indices, or negative for the table. At most one unit moves at a time,
    /// and a smaller remainder moves whole. Example: a line of 3 where guest 0 already has 1 leaves
    /// 2 on the table; moving it from the table to guest 0 gives guest 0 2. Moving to the table
    /// only lowers the source, because the table is derived. An unknown line or an empty source
    /// changes nothing.
    /// </summary>
    internal void MovePiece(Guid lineId, int from, int to)
    {
        if (from == to) return;
        DocumentLine? line = _lines.FirstOrDefault(l => l.Id == lineId);
        if (line is null) return;
        decimal have = from < 0 ? Unclaimed(line) : _guests[from].GetValueOrDefault(lineId);
        if (have <= 0) return;
        decimal move = Math.Min(1m, have);
        if (from >= 0) _guests[from][lineId] = have - move;
        if (to >= 0) _guests[to][lineId] = _guests[to].GetValueOrDefault(lineId) + move;
        Rebuild();
    }

    private decimal Unclaimed(DocumentLine line) =>
        line.Quantity.Value - _guests.Sum(g => g.GetValueOrDefault(line.Id));

    private void Rebuild()
    {
        _table.Children.Clear();
        decimal tableTotal = 0;
        foreach (DocumentLine line in _lines)
        {
            decimal rest = Unclaimed(line);
            if (rest <= 0) continue;
            // The table total is priced by SplitRules on the unclaimed remainder only.
            tableTotal += SplitRules.PortionTotal(line, rest);
            _table.Children.Add(Chip(line, rest, -1));
        }
        _tableHeader.Text = "На масата — " + MoneyText.Format(tableTotal);

        _columns.Children.Clear();
        _targets.Clear();
        _targets.Add((_tableSide, -1));
        for (int g = 0; g < _guests.Count; g++)
        {
            // The for-loop variable is shared by all iterations. This copy makes each header's
            // click select its own column.
            int guest = g;
            decimal total = _guests[g].Where(p => p.Value > 0)
                .Sum(p => SplitRules.PortionTotal(_lines.First(l => l.Id == p.Key), p.Value));
            Tap header = new($"Гостин {g + 1} — {MoneyText.Format(total)}", null,
                g == _current ? TapKind.Primary : TapKind.Default) { Height = 56 };
            header.Click += (_, _) => { _current = guest; Rebuild(); };
            StackPanel pieces = new() { Spacing = 6, Margin = new Thickness(0, 8, 0, 0) };
            foreach (KeyValuePair<Guid, decimal> p in _guests[g].Where(p => p.Value > 0))
            {
                Guid lineId = p.Key;
                decimal quantity = p.Value;
                pieces.Children.Add(Chip(_lines.First(l => l.Id == lineId), quantity, g));
            }
            DockPanel column = new() { Width = 240 };
            DockPanel.SetDock(header, Dock.Top);
            column.Children.Add(header);
            column.Children.Add(new ScrollViewer { Content = pieces });
            Border frame = new() { Background = Ui.Page, Padding = new Thickness(8),
                CornerRadius = new CornerRadius(6), Child = column };
            _columns.Children.Add(frame);
            _targets.Add((frame, g));
        }
        // The split button is accented only when WhyNotSplit finds no reason to refuse.
        _add.Enabled = _guests.Count < MaxGuests;
        _split.Kind = WhyNotSplit is null ? TapKind.Accent : TapKind.Default;
    }

    /// <summary>
    /// from is the chip's owner: -1 for the table, or a guest index. The press and drag state lives
    /// in these closure locals, one set per chip.
    /// </summary>
    private Border Chip(DocumentLine line, decimal quantity, int from)
    {
        string caption = $"{quantity:0.###} × {line.Name}";
        string amount = MoneyText.Format(SplitRules.PortionTotal(line, quantity));
        Border chip = new() { Height = 48, Background = Ui.White, BorderBrush = Ui.Line,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
            Cursor = new Cursor(StandardCursorType.Hand), Child = ChipFace(caption, amount) };
        Point? pressedAt = null;
        Border? carried = null;
        chip.PointerPressed += (_, e) =>
        {
            // Only the left button starts a gesture. Capturing the pointer sends move and release
            // events to this chip even after the pointer leaves it.
            if (!e.GetCurrentPoint(chip).Properties.IsLeftButtonPressed) return;
            pressedAt = e.GetPosition(_stage);
            e.Pointer.Capture(chip);
            chip.Background = Ui.Brush("#E9EEF3");
            e.Handled = true;
        };
        // Влечењето тргнува дури кога точката ќе се помести доволно;
        // ситно поместување не е влечење, туку допир.
        chip.PointerMoved += (_, e) =>
        {
            if (pressedAt is not { } at) return;
            Point point = e.GetPosition(_stage);
            if (carried is null)
            {
                // Each axis is checked on its own, and the gesture stays a tap only while both
                // moves are under the threshold. Example: 6 right and 12 down starts a drag.
                if (Math.Abs(point.X - at.X) < DragDistance && Math.Abs(point.Y - at.Y) < DragDistance)
                    return;
                // The ghost copies the chip's current size and face. The two lines below keep it
                // centered under the pointer.
                carried = new Border { Width = chip.Bounds.Width, Height = chip.Bounds.Height,
                    Background = Ui.White, BorderBrush = Ui.Blue, BorderThickness = new Thickness(2),
                    CornerRadius = new CornerRadius(6), Opacity = 0.9,
                    BoxShadow = BoxShadows.Parse("0 6 18 0 #50000000"),
                    Child = ChipFace(caption, amount) };
                _carried.Children.Add(carried);
                chip.Opacity = 0.4;
            }
            Canvas.SetLeft(carried, point.X - carried.Width / 2);
            Canvas.SetTop(carried, point.Y - carried.Height / 2);
        };
        chip.PointerReleased += (_, e) =>
        {
            if (pressedAt is null) return;
            pressedAt = null;
            // The gesture state is cleared before capture is released, so the capture-lost handler
            // has nothing left to undo.
            Border? drag = carried;
            carried = null;
            e.Pointer.Capture(null);
            chip.Background = Ui.White;
            chip.Opacity = 1;
            // Само влечењето кажува каде се пушта; допирот ја носи порцијата
            // од масата до избраниот гостин, или од гостинот назад на масата.
            if (drag is not null)
            {
                _carried.Children.Remove(drag);
                // Posting delays the move until this handler returns. The rebuild that discards
                // this chip therefore does not run inside the chip's own event.
                if (TargetAt(e.GetPosition(_stage)) is { } to)
                    Dispatcher.UIThread.Post(() => Drop(line.Id, from, to));
            }
            else if (chip.Bounds.WithY(0).WithX(0).Contains(e.GetPosition(chip)))
                Dispatcher.UIThread.Post(() => MovePiece(line.Id, from,
                    from < 0 ? _current : -1));
        };
        // When capture is lost some other way, the gesture is dropped without moving anything, and
        // any ghost is removed.
        chip.PointerCaptureLost += (_, _) =>
        {
            pressedAt = null;
            chip.Opacity = 1;
            chip.Background = Ui.White;
            if (carried is not null) { _carried.Children.Remove(carried); carried = null; }
        };
        return chip;
    }

    /// <summary>
    /// The chip and its dragged ghost share this face, so they look the same. The drag threshold is
    /// reused as the side margin.
    /// </summary>
    private static DockPanel ChipFace(string caption, string amount)
    {
        DockPanel layout = new() { Margin = new Thickness(DragDistance, 0) };
        TextBlock money = Ui.Text(amount, 14, Ui.Muted);
        DockPanel.SetDock(money, Dock.Right);
        layout.Children.Add(money);
        layout.Children.Add(new TextBlock { Text = caption, FontSize = 15,
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = Ui.Ink });
        return layout;
    }

    /// <summary>
    /// Each holder's top-left corner is translated into stage coordinates, and holders that cannot
    /// be translated are skipped. The first holder whose rectangle holds the point wins. A null
    /// result means the drop is ignored.
    /// </summary>
    private int? TargetAt(Point point)
    {
        foreach ((Control holder, int guest) in _targets)
        {
            if (holder.TranslatePoint(default, _stage) is not { } corner) continue;
            Rect bounds = new(corner, holder.Bounds.Size);
            if (bounds.Contains(point)) return guest;
        }
        return null;
    }

    /// <summary>
    /// A drop on a guest makes that guest current even when nothing moves. Dropping on the source
    /// column only rebuilds, which refreshes the highlighted header.
    /// </summary>
    internal void Drop(Guid lineId, int from, int to)
    {
        if (to >= 0) _current = to;
        if (from == to) { Rebuild(); return; }
        MovePiece(lineId, from, to);
    }

    internal IReadOnlyList<DocumentLine> Lines => _lines;

    /// <summary>
    /// Fits the dialog to the main window, 40 narrower and at most 1240. A window 100 wide or less
    /// is ignored.
    /// </summary>
    private void OnAttached(object? s, VisualTreeAttachmentEventArgs e)
    {
        if (MainWindow.Current is { } window && window.Bounds.Width > 100)
            Width = Math.Min(1240, window.Bounds.Width - 40);
    }

    /// <summary>
    /// The new guest becomes the current one, so the next taps on table chips fill it.
    /// </summary>
    private void OnAdd(object? s, EventArgs e)
    {
        if (_guests.Count >= MaxGuests) return;
        _guests.Add(new Dictionary<Guid, decimal>());
        _current = _guests.Count - 1;
        Rebuild();
    }

    /// <summary>
    /// Cancelling closes with null instead of a list.
    /// </summary>
    private void OnCancel(object? s, EventArgs e) => Close(null);

    /// <summary>
    /// The reason is shown and the dialog stays open. Otherwise it closes with the trimmed Guests
    /// list.
    /// </summary>
    private async void OnOk(object? s, EventArgs e)
    {
        if (WhyNotSplit is { } why)
        {
            await DialogLayer.Current!.ShowAsync<string?>(new MessageDialog(why));
            return;
        }
        Close(Guests);
    }
}
