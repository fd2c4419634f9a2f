/*
 * An Avalonia control that draws a room's floor plan with its items and lets the user select,
 * drag, nudge, resize, rotate and line up those items. Each item stores its centre as fractions
 * from 0 to 1 of the room rectangle and its size in units. Frame turns these into pixels on every
 * call from the control's size and aspect, and every edit turns pixels back into fractions. A
 * press starts one of three gestures: reshaping through a handle, sweeping a band, or dragging
 * items. Each gesture's state is cleared by EndPress, and Moved, Reshaped or SelectionChanged are
 * raised once an edit is done.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalmeVex.Avalonia.Controls;

public sealed class FloorEditorView : Control
{
    /// <summary>
    /// The primary selected item; _also holds the rest of a group and only has entries while this
    /// is set.
    /// </summary>
    private FloorEditItem? _selected;
    /// <summary>
    /// The item a group lines up against; it can outlive its own selection, so FirstSelected checks
    /// it is still selected before using it.
    /// </summary>
    private FloorEditItem? _anchor;
    /// <summary>
    /// Where a band sweep started, in pixels; non-null means a band gesture is in progress.
    /// </summary>
    private Point? _bandFrom;
    private Rect _band;
    /// <summary>
    /// Whether the band adds to the current selection (a modifier was held at the press) or
    /// replaces it.
    /// </summary>
    private bool _bandAdds;
    /// <summary>
    /// Each selected item's fractional position at the press, so a group drag measures from where
    /// it began rather than adding up small steps.
    /// </summary>
    private Dictionary<FloorEditItem, Point>? _dragFrom;
    private FloorEditItem? _pressed;
    private Point _pressAt;
    /// <summary>
    /// Set once the pointer has travelled past a small threshold; until then a press on an item is
    /// just a click.
    /// </summary>
    private bool _dragging;
    /// <summary>
    /// Offset from the pressed item's centre to the press point, in pixels.
    /// </summary>
    private Point _grip;
    /// <summary>
    /// Pixel positions of snap guide lines found by the last drag step, drawn only while dragging.
    /// </summary>
    private double? _guideX;
    private double? _guideY;
    private ReshapeStart? _reshape;
    /// <summary>
    /// Whether the current handle gesture changed anything, so a press and release on a handle
    /// raises no Reshaped.
    /// </summary>
    private bool _reshaped;
    /// <summary>
    /// Pixels the handles stand outside a footprint; ItemAt also passes it as hit-test padding.
    /// </summary>
    private const double HandlePad = 4;
    private Bitmap? _roomImage;
    private readonly List<FloorEditItem> _items = new();
    /// <summary>
    /// The rest of a multiple selection besides _selected, most recently demoted first.
    /// </summary>
    private readonly List<FloorEditItem> _also = new();
    private string _floorHex = "#ECE2D2";
    /// <summary>
    /// Width over height of the room, used until a picture supplies its own.
    /// </summary>
    private double _aspect = 16.0 / 9.0;

    public FloorEditorView()
    {
        // Anything drawn past the control's bounds, such as a handle beside an item near the edge,
        // is cut off.
        ClipToBounds = true;
    }

    public IReadOnlyList<FloorEditItem> Items => _items;
    public Bitmap? RoomImage
    {
        get => _roomImage;
        set
        {
            _roomImage = value;
            // The aspect comes from the picture's pixel size, e.g. 1920×1080 gives about 1.78; a
            // null or zero-sized picture keeps the previous aspect.
            if (value is not null && value.PixelSize is { Width: > 0, Height: > 0 } size)
                _aspect = (double)size.Width / size.Height;
            InvalidateVisual();
        }
    }

    public string FloorHex
    {
        get => _floorHex;
        set
        {
            _floorHex = value;
            InvalidateVisual();
        }
    }

    // The room's shape while there is no picture of it to read a shape from.
    public double RoomAspect
    {
        get => _aspect;
        set
        {
            // Ignored while a picture is set, and for zero or negative values.
            if (_roomImage is null && value > 0)
            {
                _aspect = value;
                InvalidateVisual();
            }
        }
    }

    public string EmptyText { get; set; } = string.Empty;
    public FloorEditItem? Selected
    {
        get => _selected;
        set
        {
            // Returns early only when nothing would change; picking the primary item of a group
            // still collapses the group to it.
            if (ReferenceEquals(_selected, value) && _also.Count == 0) return;
            _selected = value;
            _anchor = value;
            _also.Clear();
            InvalidateVisual();
            SelectionChanged?.Invoke();
        }
    }

    // The item a group lines up against: the first one picked while it's still
    // selected, else the current one.
    public FloorEditItem? FirstSelected => _anchor is not null && IsSelected(_anchor) ? _anchor : _selected;
    /// <summary>
    /// The primary item comes first, then the others in _also order; a new list is built on each
    /// read.
    /// </summary>
    public IReadOnlyList<FloorEditItem> SelectedItems
        => _selected is not null ? [_selected, .. _also] : [];

    /// <summary>
    /// The room rectangle in pixels and the pixels per size unit, from the control's current size
    /// and aspect.
    /// </summary>
    public (Rect Room, double Unit) Frame => FloorPlanView.FrameFor(Bounds.Size, _aspect);
    public event Action<FloorEditItem, IReadOnlyList<FloorEditItem>>? Moved;
    public event Action? SelectionChanged;
    public event Action<FloorEditItem>? Reshaped;
    public Func<FloorEditItem, (double MinUnits, double MaxUnits)>? SizeLimits { get; set; }

    // The editor dialog's words for the same floor colour, events and limits.
    public string RoomColour { get => FloorHex; set => FloorHex = value; }
    /// <summary>
    /// These setters add handlers and never remove them, so each assignment subscribes once more.
    /// </summary>
    public Action? OnSelectionChanged { set => SelectionChanged += value; }
    public Action<FloorEditItem, IReadOnlyList<FloorEditItem>>? OnMoved { set => Moved += value; }
    public Action<FloorEditItem>? OnSizeChanged { set => Reshaped += value; }
    public Func<FloorEditItem, (double MinUnits, double MaxUnits)>? LimitsOf { get => SizeLimits; set => SizeLimits = value; }

    /// <summary>
    /// Replaces every item, keeping selection, anchor and group by Id because the new objects are
    /// not the old ones; ids no longer present drop out.
    /// </summary>
    public void SetItems(IEnumerable<FloorEditItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        var previousId = _selected?.Id;
        var anchorId = _anchor?.Id;
        var alsoIds = _also.Select(i => i.Id).ToHashSet();
        _items.Clear();
        _items.AddRange(items);
        _selected = _items.FirstOrDefault(i => i.Id == previousId);
        _anchor = _items.FirstOrDefault(i => i.Id == anchorId);
        _also.Clear();
        if (_selected is not null)
            _also.AddRange(_items.Where(i => alsoIds.Contains(i.Id) && !ReferenceEquals(i, _selected)));
        // Any gesture in progress could be holding the replaced objects, so it is abandoned.
        EndPress();
        InvalidateVisual();
    }

    public void SelectAll() => Select(_items);

    public void Select(IEnumerable<FloorEditItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        // Duplicates are dropped; the first item becomes primary and the anchor survives only if
        // it is still among them.
        var all = items.Distinct().ToList();
        _selected = all.FirstOrDefault();
        _anchor = _anchor is not null && all.Contains(_anchor) ? _anchor : _selected;
        _also.Clear();
        _also.AddRange(all.Skip(1));
        InvalidateVisual();
        SelectionChanged?.Invoke();
    }

    public Rect BoundsOf(FloorEditItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        var (room, unit) = Frame;
        return Box(item, room, unit, Centre(item, room));
    }

    public void Arrange(FloorAlign how)
    {
        var selected = SelectedItems;
        // Arranging needs at least two items.
        if (selected.Count < 2) return;
        // The anchor's position in the list tells FloorLayoutMath which box to hold; -1 means none
        // is passed.
        var anchor = FirstSelected is { } picked ? selected.ToList().IndexOf(picked) : -1;
        var (room, unit) = Frame;
        // Everything runs in pixels, where a table is its footprint rotated, then the
        // result is turned back into the room fractions the rest of the editor stores.
        var boxes = selected.Select(i => Box(i, room, unit, Centre(i, room)))
            .Select(b => new FloorBox(b.X, b.Y, b.Width, b.Height)).ToList();
        var centres = FloorLayoutMath.Arrange(boxes, how, anchor < 0 ? null : anchor);
        for (var i = 0; i < selected.Count; i++)
        {
            // Pixel centres are turned back into fractions and clamped so nothing leaves the room.
            selected[i].X = Math.Clamp((centres[i].X - room.X) / room.Width, 0, 1);
            selected[i].Y = Math.Clamp((centres[i].Y - room.Y) / room.Height, 0, 1);
        }
        InvalidateVisual();
        // Moved reports the primary item and the whole group.
        Moved?.Invoke(selected[0], selected);
    }

    // The arrow keys move a table a small step; shift makes it a wider one.
    public bool Nudge(Key key, KeyModifiers modifiers)
    {
        if (_selected is null) return false;
        // The step is in pixels and becomes a fraction of each room side, e.g. Shift+Right in a
        // room 800 px wide adds 10/800 = 0.0125 to X.
        var step = (modifiers & KeyModifiers.Shift) != 0 ? 10.0 : 1.0;
        var (dx, dy) = key switch
        {
            Key.Left => (-step, 0.0),
            Key.Right => (step, 0.0),
            Key.Up => (0.0, -step),
            Key.Down => (0.0, step),
            _ => (0.0, 0.0),
        };
        // Returning false for keys other than arrows leaves them to the caller.
        if (dx is 0 && dy is 0) return false;
        var (room, _) = Frame;
        var selected = SelectedItems;
        foreach (var item in selected)
        {
            item.X = Math.Clamp(item.X + dx / room.Width, 0, 1);
            item.Y = Math.Clamp(item.Y + dy / room.Height, 0, 1);
        }
        InvalidateVisual();
        Moved?.Invoke(_selected, selected);
        return true;
    }

    public FloorEditItem? ItemAt(Point point)
    {
        var (room, unit) = Frame;
        // Later items are drawn on top, so the search runs from the end.
        for (var i = _items.Count - 1; i >= 0; i--)
            if (!_items[i].IsDecor && FloorPlanView.HitTest(_items[i].ToPlan(), room, unit, point, HandlePad))
                return _items[i];
        // Decorations come last, so a table standing on one is still the one picked.
        for (var i = _items.Count - 1; i >= 0; i--)
            if (_items[i].IsDecor && FloorPlanView.HitTest(_items[i].ToPlan(), room, unit, point, HandlePad))
                return _items[i];
        return null;
    }

    private static Point Centre(FloorEditItem item, Rect room)
        => new(room.X + item.X * room.Width, room.Y + item.Y * room.Height);

    // The frame drawn around a piece: its footprint rotated about its centre, and the
    // axis-aligned rectangle that wraps it.
    private static Rect Box(FloorEditItem item, Rect room, double unit, Point c)
    {
        // E.g. a 2×1 table at 40 px per unit is 80×40 px; at 90° cos is 0 and sin is 1, so the box
        // is 40×80; at 45° both are about 0.707 and the box is about 84.8 px square.
        var w = item.Width * unit;
        var h = item.Height * unit;
        var rad = item.Rotation * Math.PI / 180;
        var cos = Math.Abs(Math.Cos(rad));
        var sin = Math.Abs(Math.Sin(rad));
        var boundW = w / 2 * cos + h / 2 * sin;
        var boundH = w / 2 * sin + h / 2 * cos;
        return new Rect(c.X - boundW, c.Y - boundH, boundW * 2, boundH * 2);
    }

    private static readonly IBrush Accent = Ui.Blue;

    private const double RotateReach = 28;

    private bool IsSelected(FloorEditItem item)
        => ReferenceEquals(item, _selected) || _also.Contains(item);

    // A handle changes one piece, not a group—and a press that's already dragging or
    // sweeping a band is not on a handle either.
    private FloorEditItem? Reshapable
        => _selected is not null && _also.Count == 0 && _bandFrom is null && !_dragging ? _selected : null;

    // Outward from the centre, in screen terms, in the item's own frame.
    private static (int X, int Y) Direction(Handle handle) => handle switch
    {
        Handle.N => (0, -1), Handle.NE => (1, -1), Handle.E => (1, 0), Handle.SE => (1, 1),
        Handle.S => (0, 1), Handle.SW => (-1, 1), Handle.W => (-1, 0), Handle.NW => (-1, -1),
        _ => (0, 0),
    };

    /// <summary>
    /// Rotates the offset (x, y) about centre by rotation degrees; with y pointing down, positive
    /// angles turn clockwise on screen.
    /// </summary>
    private static Point Turned(Point centre, int rotation, double x, double y)
    {
        var rad = rotation * Math.PI / 180;
        return new Point(
            centre.X + x * Math.Cos(rad) - y * Math.Sin(rad),
            centre.Y + x * Math.Sin(rad) + y * Math.Cos(rad));
    }

    /// <summary>
    /// Corners come first, then edges, then the rotate knob RotateReach pixels beyond the north
    /// handle; positions are HandlePad outside the footprint and turned with the item.
    /// </summary>
    private static IEnumerable<(Handle Handle, Point At)> Handles(FloorEditItem item, Rect room, double unit)
    {
        var c = Centre(item, room);
        var hw = item.Width * unit / 2 + HandlePad;
        var hh = item.Height * unit / 2 + HandlePad;
        foreach (var handle in new[] { Handle.NW, Handle.NE, Handle.SE, Handle.SW, Handle.N, Handle.E, Handle.S, Handle.W })
        {
            var (sx, sy) = Direction(handle);
            yield return (handle, Turned(c, item.Rotation, sx * hw, sy * hh));
        }
        yield return (Handle.Rotate, Turned(c, item.Rotation, 0, -hh - RotateReach));
    }

    private Handle HandleAt(Point point)
    {
        var item = Reshapable;
        if (item is null) return Handle.None;
        var (room, unit) = Frame;
        // Searched in reverse so the rotate knob wins, then edges, then corners, where handles
        // overlap on a small item; a hit is within 11 px on each axis.
        foreach (var (handle, at) in Handles(item, room, unit).Reverse())
            if (Math.Abs(point.X - at.X) <= 11 && Math.Abs(point.Y - at.Y) <= 11)
                return handle;
        return Handle.None;
    }

    private static Cursor CursorFor(Handle handle, FloorEditItem? item)
    {
        if (handle is Handle.None || item is null) return Cursor.Default;
        if (handle is Handle.Rotate) return new Cursor(StandardCursorType.Hand);
        var (sx, sy) = Direction(handle);
        // The handle's direction plus the item's rotation, folded into 0–180°, picks the cursor:
        // an E handle on an item at 90° gives 90, a north-south cursor; NE unrotated gives -45,
        // which becomes 135, the top-right cursor.
        var angle = (Math.Atan2(sy, sx) * 180 / Math.PI + item.Rotation) % 180;
        if (angle < 0) angle += 180;
        return new Cursor(angle is < 22.5 or >= 157.5 ? StandardCursorType.SizeWestEast
            : angle < 67.5 ? StandardCursorType.TopLeftCorner
            : angle < 112.5 ? StandardCursorType.SizeNorthSouth
            : StandardCursorType.TopRightCorner);
    }

    public override void Render(DrawingContext context)
    {
        var (room, unit) = Frame;
        // Decorations are painted before tables so tables sit on top, matching ItemAt's preference
        // for tables.
        FloorPlanView.DrawFloor(context, room, _roomImage, FloorHex);
        foreach (var item in _items.Where(i => i.IsDecor).Concat(_items.Where(i => !i.IsDecor)))
        {
            FloorPlanView.DrawBody(context, item.ToPlan(), room, unit);
            DrawEditMarks(context, item, room, unit);
        }
        if (_items.Count == 0 && !string.IsNullOrEmpty(EmptyText))
        {
            // The message is drawn light only on a plain floor whose colour is dark.
            var empty = new TextLayout(EmptyText, room.Width - 40,
                _roomImage is null && FloorColours.IsDark(_floorHex));
            empty.Draw(context, new Point(room.X + 20, room.Center.Y - empty.Height / 2));
        }
        // A band of zero width or height draws nothing.
        if (_bandFrom is not null && _band.Width > 0 && _band.Height > 0)
            context.DrawRectangle(new SolidColorBrush(Color.FromArgb(40, 21, 101, 192)),
                new Pen(Accent, 1, dashStyle: DashStyle.Dash), _band);
        if (_dragging)
        {
            var guide = new Pen(Accent, 1, dashStyle: DashStyle.Dash);
            if (_guideX is { } x)
                context.DrawLine(guide, new Point(x, room.Top), new Point(x, room.Bottom));
            if (_guideY is { } y)
                context.DrawLine(guide, new Point(room.Left, y), new Point(room.Right, y));
        }
        // Handles go last so they lie over every item.
        var reshaping = Reshapable;
        if (reshaping is not null) DrawHandles(context, reshaping, room, unit);
    }

    // The dotted outline, a warning where a table is too small and the selection ring.
    private void DrawEditMarks(DrawingContext context, FloorEditItem item, Rect room, double unit)
    {
        var w = item.Width * unit;
        var h = item.Height * unit;
        // A footprint under one pixel on a side gets no marks.
        if (w < 1 || h < 1) return;
        var c = Centre(item, room);
        var footprint = new Rect(-w / 2, -h / 2, w, h);
        // Rotating then translating lets every mark be drawn about the origin in the item's own
        // frame.
        using (context.PushTransform(Matrix.CreateRotation(item.Rotation * Math.PI / 180) * Matrix.CreateTranslation(c.X, c.Y)))
        {
            // A room marker, and a chair with no picture of its own, wear a dotted outline.
            if (item.Decor == FloorObjectKind.DeadSpace || (item.Decor == FloorObjectKind.Picture && item.Picture is null))
            {
                // Dead space gets a fainter outline (alpha 150) than a picture-less item (alpha
                // 255).
                var dot = new Pen(new SolidColorBrush(Color.FromArgb(
                    item.Decor == FloorObjectKind.DeadSpace ? (byte)150 : (byte)255, 0x5B, 0x6B, 0x7B)),
                    1, dashStyle: DashStyle.Dot);
                FloorPlanView.DrawOutline(context, item.Decor == FloorObjectKind.DeadSpace ? TableShape.Square : item.Shape, footprint, null, dot, 0);
            }
            // Only tables carry the too-small warning.
            if (item.TooSmall && !item.IsDecor)
                FloorPlanView.DrawOutline(context, item.Shape, footprint, null,
                    new Pen(Ui.Red, 2, dashStyle: DashStyle.Dash), 0.12);
            if (IsSelected(item))
            {
                var selection = footprint.Inflate(4);
                // In a group, the item the arrangements line up against wears a solid
                // ring; the others, and a lone selection, a dashed one.
                var ring = new Pen(Accent, 3);
                if (_also.Count == 0 || !ReferenceEquals(item, FirstSelected))
                    ring.DashStyle = DashStyle.Dash;
                FloorPlanView.DrawOutline(context, item.Shape, selection, null, ring, 0.12);
            }
        }
    }

    private void DrawHandles(DrawingContext context, FloorEditItem item, Rect room, double unit)
    {
        var handles = Handles(item, room, unit).ToList();
        // A line joins the north handle to the rotate knob.
        var north = handles.First(h => h.Handle is Handle.N).At;
        var rotate = handles.First(h => h.Handle is Handle.Rotate).At;
        context.DrawLine(new Pen(Accent), north, rotate);
        var outline = new Pen(Accent, 2);
        foreach (var (handle, at) in handles)
        {
            if (handle is Handle.Rotate)
                context.DrawEllipse(Accent, outline, at, 7, 7);
            else
                context.DrawRectangle(Brushes.White, outline, new Rect(at.X - 4.5, at.Y - 4.5, 9, 9));
        }
        if (_reshape?.Handle is Handle.Rotate)
        {
            // The angle it's at, while it turns.
            var degrees = Ui.Formatted($"{item.Rotation}°", 13, Brushes.White, FontWeight.Bold);
            var badge = new Rect(rotate.X + 12, rotate.Y - degrees.Height / 2, degrees.Width + 8, degrees.Height);
            context.FillRectangle(Accent, badge);
            context.DrawText(degrees, new Point(badge.X + 4, badge.Y));
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var point = e.GetPosition(this);
        var properties = e.GetCurrentPoint(this).Properties;
        var primary = properties.IsLeftButtonPressed;
        // The control takes every press, including ones that select nothing.
        e.Handled = true;
        // A handle on the one selected piece reshapes it rather than starting a drag.
        if (primary && HandleAt(point) is { } grabbed and not Handle.None
            && _selected is { } selected)
        {
            var (room, _) = Frame;
            var centre = Centre(selected, room);
            // The start state and the pointer's angle from the centre, in degrees, let Reshape
            // measure every move from the press.
            _reshape = new ReshapeStart(grabbed, selected.X, selected.Y, selected.Width, selected.Height,
                selected.Rotation,
                Math.Atan2(point.Y - centre.Y, point.X - centre.X) * 180 / Math.PI);
            _reshaped = false;
            _pressAt = point;
            e.Pointer.Capture(this);
            return;
        }
        // Control, Shift or Meta make a click add to or take away from the selection.
        var adds = (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Shift | KeyModifiers.Meta)) != 0;
        var hit = ItemAt(point);
        if (hit is null)
        {
            // A plain click on empty floor clears the selection; only the left button starts a
            // band.
            if (!adds) Selected = null;
            if (primary)
            {
                _bandFrom = point;
                _band = default;
                _bandAdds = adds;
                e.Pointer.Capture(this);
            }
            return;
        }
        if (adds)
        {
            // A modified click on a selected item removes it and starts no drag.
            if (IsSelected(hit))
            {
                Deselect(hit);
                return;
            }
            Add(hit);
        }
        else if (IsSelected(hit))
            MakeFirst(hit);
        else
            Selected = hit;
        if (primary)
        {
            _pressed = hit;
            _pressAt = point;
            var (room, _) = Frame;
            var centre = Centre(hit, room);
            _grip = new Point(point.X - centre.X, point.Y - centre.Y);
            // Snapshot of every selected item's start position for a group drag.
            _dragFrom = SelectedItems.ToDictionary(i => i, i => new Point(i.X, i.Y));
            e.Pointer.Capture(this);
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var point = e.GetPosition(this);
        // A band takes priority, then a reshape, then hover feedback, then a drag.
        if (_bandFrom is { } corner)
        {
            _band = new Rect(Math.Min(corner.X, point.X), Math.Min(corner.Y, point.Y),
                Math.Abs(point.X - corner.X), Math.Abs(point.Y - corner.Y));
            InvalidateVisual();
            return;
        }
        if (_reshape is not null)
        {
            Reshape(point, e.KeyModifiers);
            return;
        }
        if (_pressed is null)
        {
            // With no press in progress, the cursor shows what a handle under the pointer would
            // do.
            Cursor = CursorFor(HandleAt(point), _selected);
            return;
        }
        // The drag starts once the distance along x plus the distance along y exceeds 3 px, e.g. 2
        // px right and 2 px down gives 4.
        if (!_dragging
            && (Math.Abs(point.X - _pressAt.X) + Math.Abs(point.Y - _pressAt.Y)) > 3)
            _dragging = true;
        if (_dragging) Drag(point);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_reshape is not null)
        {
            var item = _selected;
            var changed = _reshaped;
            EndPress();
            e.Pointer.Capture(null);
            InvalidateVisual();
            // Reshaped is raised only after the state is reset, and only if the shape changed.
            if (changed && item is not null) Reshaped?.Invoke(item);
            return;
        }
        if (_bandFrom is not null)
        {
            var band = _band;
            var adds = _bandAdds;
            EndPress();
            e.Pointer.Capture(null);
            // A band under 4 px both ways counts as a click, leaving the selection as the press
            // set it.
            if (band.Width > 4 || band.Height > 4)
            {
                var (room, _) = Frame;
                // An item is inside the band when its centre is; a band with modifiers joins them
                // to the current selection.
                var inside = _items.Where(i => band.Contains(Centre(i, room))).ToList();
                Select(adds ? SelectedItems.Concat(inside) : inside);
            }
            InvalidateVisual();
            return;
        }
        var pressed = _pressed;
        if (pressed is null) return;
        var moved = _dragging;
        var group = SelectedItems;
        EndPress();
        e.Pointer.Capture(null);
        InvalidateVisual();
        // Moved fires only after a real drag; the group is reported only if it still contains the
        // pressed item.
        if (moved) Moved?.Invoke(pressed, group.Contains(pressed) ? group : [pressed]);
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // A lost capture abandons the gesture without raising events; positions already applied
        // stay.
        if (_pressed is not null || _bandFrom is not null || _reshape is not null)
        {
            EndPress();
            InvalidateVisual();
        }
    }

    private void Drag(Point point)
    {
        if (_pressed is null) return;
        var (room, unit) = Frame;
        // The grip keeps whatever point was taken hold of, so the piece stays put under
        // the pointer instead of snapping its centre to it.
        var wanted = new Point(
            Math.Clamp(point.X - _grip.X, room.Left, room.Right),
            Math.Clamp(point.Y - _grip.Y, room.Top, room.Bottom));
        var own = Box(_pressed, room, unit, wanted);
        // Selected items move along with the pressed one, so only the rest are snap targets.
        var others = _items.Where(i => !ReferenceEquals(i, _pressed) && !IsSelected(i))
            .Select(i => Box(i, room, unit, Centre(i, room)))
            .Select(b => new FloorBox(b.X, b.Y, b.Width, b.Height));
        var (newX, newY, guideX, guideY) = FloorLayoutMath.Snap(
            wanted.X, wanted.Y, own.Width / 2, own.Height / 2, others, 6);
        // The snapped pixel centre becomes fractions of the room.
        var moveX = Math.Clamp((newX - room.X) / room.Width, 0, 1);
        var moveY = Math.Clamp((newY - room.Y) / room.Height, 0, 1);
        // A selected group moves as one: everyone carried by the distance the piece
        // under the pointer travelled.
        if (_dragFrom is not null && _dragFrom.TryGetValue(_pressed, out var from) && _dragFrom.Count > 1)
        {
            var dx = moveX - from.X;
            var dy = moveY - from.Y;
            foreach (var (item, original) in _dragFrom)
            {
                item.X = Math.Clamp(original.X + dx, 0, 1);
                item.Y = Math.Clamp(original.Y + dy, 0, 1);
            }
        }
        // The pressed item takes the snapped position directly.
        _pressed.X = moveX;
        _pressed.Y = moveY;
        _guideX = guideX;
        _guideY = guideY;
        InvalidateVisual();
    }

    // Drag a handle and the thing moves with it: a corner drags two walls, the north
    // handle stretches it upwards only, and the handle up top turns it.
    private void Reshape(Point point, KeyModifiers modifiers)
    {
        if (_reshape is not { } start || _selected is not { } item) return;
        var (room, unit) = Frame;
        // The centre comes from the start fractions, not the current ones, since a resize moves
        // the centre.
        var centre = new Point(room.X + start.X * room.Width, room.Y + start.Y * room.Height);

        if (start.Handle is Handle.Rotate)
        {
            var angle = Math.Atan2(point.Y - centre.Y, point.X - centre.X) * 180 / Math.PI;
            // E.g. a knob pressed straight above the centre (-90°) and moved to -45° turns an
            // unrotated item by 45°.
            var turn = start.Rotation + (angle - start.PressAngle);
            // Shift turns in steps of 15°; otherwise it settles on a right angle
            // within 4° of one.
            if ((modifiers & KeyModifiers.Shift) != 0) turn = Math.Round(turn / 15) * 15;
            else if (Math.Abs(turn - Math.Round(turn / 90) * 90) <= 4) turn = Math.Round(turn / 90) * 90;
            // Shift turns 52° into 45°; without it 87° settles on 90°; the result is wrapped into
            // 0–359, e.g. -30 becomes 330.
            item.Rotation = ((int)Math.Round(turn) % 360 + 360) % 360;
        }
        else
        {
            // The pointer is turned into the item's own frame by rotating by minus its start
            // rotation.
            var rad = -start.Rotation * Math.PI / 180;
            var x = point.X - centre.X;
            var y = point.Y - centre.Y;
            var local = new Point(x * Math.Cos(rad) - y * Math.Sin(rad),
                                  x * Math.Sin(rad) + y * Math.Cos(rad));
            var startW = start.Width * unit;
            var startH = start.Height * unit;
            var (sx, sy) = Direction(start.Handle);
            // The edge held still is on the far side of the centre along that axis.
            var fixedX = -sx * startW / 2;
            var fixedY = -sy * startH / 2;
            // The handles stand a little outside the edge, so that gap comes off.
            var pullX = sx != 0 ? sx * (local.X - fixedX) - HandlePad : startW;
            var pullY = sy != 0 ? sy * (local.Y - fixedY) - HandlePad : startH;
            // Limits are in units; without SizeLimits they default to 0.02 to 1.0, and max is
            // raised to min if it falls below it.
            var (lo, hi) = SizeLimits?.Invoke(item) ?? (0.02, 1.0);
            var min = lo * unit;
            var max = Math.Max(min, hi * unit);
            // Proportional resizing applies to round shapes, and otherwise when having a picture
            // differs from holding Control.
            if (item.Shape == TableShape.Round || (item.Picture is not null) != ((modifiers & KeyModifiers.Control) != 0))
            {
                // Keeping the proportions: a circle always, a picture unless control is
                // held, anything else only while it is.
                var scale = sx != 0 && sy != 0 ? (pullX / startW + pullY / startH) / 2
                    : sx != 0 ? pullX / startW : pullY / startH;
                // A corner averages both ratios; scale is kept large enough for both sides to
                // reach the minimum and small enough for neither to pass the maximum, unless those
                // bounds conflict.
                var noSmaller = Math.Max(min / startW, min / startH);
                var noBigger = Math.Max(noSmaller, Math.Min(max / startW, max / startH));
                scale = Math.Clamp(scale, noSmaller, noBigger);
                pullX = startW * scale;
                pullY = startH * scale;
            }
            else
            {
                // Free resizing clamps each side on its own.
                pullX = Math.Clamp(pullX, min, max);
                pullY = Math.Clamp(pullY, min, max);
            }
            // The opposite edge stays put, so the centre moves by half of what the
            // size changed.
            var newCentreX = sx != 0 ? fixedX + sx * pullX / 2 : 0.0;
            var newCentreY = sy != 0 ? fixedY + sy * pullY / 2 : 0.0;
            var rotation = start.Rotation * Math.PI / 180;
            var world = new Point(
                centre.X + newCentreX * Math.Cos(rotation) - newCentreY * Math.Sin(rotation),
                centre.Y + newCentreX * Math.Sin(rotation) + newCentreY * Math.Cos(rotation));
            item.X = Math.Clamp((world.X - room.X) / room.Width, 0, 1);
            item.Y = Math.Clamp((world.Y - room.Y) / room.Height, 0, 1);
            // Sizes go back from pixels to units.
            item.Width = pullX / unit;
            item.Height = pullY / unit;
        }
        _reshaped = true;
        InvalidateVisual();
    }

    private void Add(FloorEditItem item)
    {
        // Highlight order is last first: the one you just added is the one to move next.
        if (_selected is not null) _also.Insert(0, _selected);
        else _anchor = item;
        _selected = item;
        InvalidateVisual();
        SelectionChanged?.Invoke();
    }

    private void Deselect(FloorEditItem item)
    {
        // Removing the primary promotes the first of the others; the anchor is left alone and
        // FirstSelected falls back if it is no longer selected.
        if (ReferenceEquals(item, _selected))
        {
            _selected = _also.FirstOrDefault();
            if (_selected is not null) _also.RemoveAt(0);
        }
        else
            _also.Remove(item);
        InvalidateVisual();
        SelectionChanged?.Invoke();
    }

    private void MakeFirst(FloorEditItem item)
    {
        // Nothing happens if the item is already primary or nothing is selected.
        if (ReferenceEquals(item, _selected) || _selected is null) return;
        _also.Remove(item);
        _also.Insert(0, _selected);
        _selected = item;
        InvalidateVisual();
        SelectionChanged?.Invoke();
    }

    /// <summary>
    /// Clears every gesture's state but leaves the selection.
    /// </summary>
    private void EndPress()
    {
        _reshape = null;
        _reshaped = false;
        _bandFrom = null;
        _band = default;
        _dragFrom = null;
        _pressed = null;
        _dragging = false;
        _guideX = null;
        _guideY = null;
    }

    // What part of an item an edit is on. Drawn in screen terms, from the shape out.
    private enum Handle { None, N, NE, E, SE, S, SW, W, NW, Rotate }

    // The shape, size and rotation an edit started from, and where the pointer went down,
    // so several rounds of dragging one handle measure from the same place.
    private sealed record ReshapeStart(
        Handle Handle, double X, double Y, double Width, double Height, int Rotation, double PressAngle);

    private sealed class TextLayout
    {
        private readonly global::Avalonia.Media.FormattedText _text;
        public TextLayout(string text, double width, bool onDark)
            => _text = MakeText(text, width, onDark);
        public double Height => _text.Height;
        private static global::Avalonia.Media.FormattedText MakeText(string text, double width, bool onDark)
        {
            // Wrapped to at least 10 px and centred; light text on a dark floor, muted otherwise.
            var formatted = Ui.Formatted(text, 16, onDark ? Brush.Parse("#F4F6F8") : Ui.Muted, FontWeight.Normal);
            formatted.MaxTextWidth = Math.Max(10, width);
            formatted.TextAlignment = TextAlignment.Center;
            return formatted;
        }
        public void Draw(DrawingContext context, Point at) => context.DrawText(_text, at);
    }
}
