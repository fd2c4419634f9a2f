using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Controls;

public sealed partial class FloorPlanView : Control
{
    public const int HoldMilliseconds = 450;

    public event Action<PlanItem>? TableTapped;

    public event Action<PlanItem>? TableHeld;

    public event Action<PlanItem, PlanItem>? TableDropped;

    public Bitmap? RoomImage { get; set; }

    public IReadOnlyList<PlanItem> Items => _items;

    private IReadOnlyList<PlanItem> _items = [];

    private PlanItem? _pressed;

    private global::Avalonia.Point _pressAt;

    private bool _lifted;

    private global::Avalonia.Point _ghost;

    private PlanItem? _target;

    private IDisposable? _hold;

    private DispatcherTimer? _blink;

    private bool _blinkOn = true;

    public double RoomAspect { get; set; } = 16.0 / 9;

    public double FadedAlpha { get; set; } = 0.3;

    public string FloorHex { get; set; } = "#ECE2D2";

    private static readonly Color TableFace = Color.FromRgb(247, 243, 236);

    private static readonly Color TableEdge = Color.FromRgb(120, 108, 92);

    private static readonly Color DecorColour = Color.FromRgb(234, 227, 218);

    private static readonly Color DecorEdge = Color.FromRgb(70, 64, 56);

    private static readonly Color Ink = Color.FromRgb(29, 39, 51);

    private static readonly Color Muted = Color.FromRgb(91, 107, 123);

    private static readonly Color Edge = Color.FromRgb(195, 204, 214);

    private static readonly Color Danger = Color.FromRgb(198, 40, 40);

    private static readonly Color QrBlue = Color.FromRgb(21, 101, 192);

    private static readonly Color Warning = Color.FromRgb(249, 168, 37);

    private static readonly Color Kitchen = Color.FromRgb(46, 125, 50);

    private static readonly Color Reserved = Color.FromRgb(106, 27, 154);

    public FloorPlanView()
    {
        ClipToBounds = true;
        Festive.Follow(this);
        // The timers are stopped on detach so a removed view is not kept alive or redrawn by a
        // pending tick.
        DetachedFromVisualTree += (_, _) =>
        {
            _blink?.Stop();
            _hold?.Dispose();
        };
        AttachedToVisualTree += (_, _) => _blink?.Start();
    }

    public void SetItems(IEnumerable<PlanItem> items)
    {
        // The sequence is copied so later changes by the caller do not reach the drawing or hit
        // tests until SetItems runs again.
        _items = [.. items];
        // The blink timer runs only while some item has a call, so an idle plan does not redraw
        // every 600 ms.
        bool blinking = _items.Any(static i => !string.IsNullOrEmpty(i.Call));
        if (blinking && _blink is null)
        {
            _blink = new DispatcherTimer(TimeSpan.FromMilliseconds(600), DispatcherPriority.Background, (_, _) =>
            {
                _blinkOn = !_blinkOn;
                InvalidateVisual();
            });
            _blink.Start();
        }
        else if (!blinking && _blink is not null)
        {
            _blink.Stop();
            _blink = null;
            // The phase is reset to on, so the next call starts at full strength rather than
            // faded.
            _blinkOn = true;
        }

        InvalidateVisual();
    }

    private (Rect Room, double Unit) Frame() => FrameFor(Bounds.Size, RoomAspect);

    /// <summary>Where the room sits inside a canvas of <paramref name="size"/> — ONE copy of
    /// the arithmetic, so the edit canvas built beside the room in the back office lines its
    /// grid up with the square the objects are measured against.</summary>
    public static (Rect Room, double Unit) FrameFor(Size size, double aspect)
    {
        // A zero, negative or NaN aspect would give a zero or NaN unit and no item would draw, so
        // it falls back to 16:9.
        aspect = aspect <= 0 || double.IsNaN(aspect) ? 16.0 / 9 : aspect;
        const double inset = 12;
        // This holds the room to at least one pixel, so a control not yet measured never yields a
        // negative rectangle.
        double width = Math.Max(1, size.Width - 2 * inset);
        double height = Math.Max(1, size.Height - 2 * inset);
        var room = new Rect(inset, inset, width, height);
        // The unit is the side of the square that object sizes are measured against. It is the
        // smaller of the width and height times the aspect. For a 1000×600 canvas: width 976,
        // height 576, 576 × 16/9 = 1024, so the unit is 976.
        return (room, Math.Min(width, height * aspect));
    }

    private static Point Centre(PlanItem item, Rect room)
        => new(room.X + item.X * room.Width, room.Y + item.Y * room.Height);

    private static Size SizeOf(PlanItem item, double unit)
        => new(item.Width * unit, item.Height * unit);

    /// <summary>Where an item's centre sits in the room, so the back office can place it
    /// without copying this maths.</summary>
    public static Point CentreOf(PlanItem item, Rect room) => Centre(item, room);

    /// <summary>Does <paramref name="point"/> land on <paramref name="item"/>'s rotated
    /// footprint (grown by <paramref name="slop"/> for a finger rather than a mouse)?</summary>
    public static bool HitTest(PlanItem item, Rect room, double unit, Point point, double slop)
        => Hit(item, room, unit, point, slop);

    /// <summary>The room's floor exactly as the till paints it — ONE copy of the picture and
    /// the tiles, so the back-office editor puts down, without a single change, what the till
    /// opens on.</summary>
    public static void DrawFloor(DrawingContext context, Rect room, Bitmap? picture,
        string? floorHex = null, double? step = null)
        => DrawRoomOf(context, room, picture, floorHex, step);

    /// <summary>A FLOOR OBJECT painted at its own origin — ONE copy of table-or-decor-or-photo
    /// that both surfaces draw with, so what the back office puts down is WYSIWYG with the
    /// till rather than "close enough". Its shape, its photo, the tinted artwork of a known
    /// decor, the letters a bare symbol carries and its caption — everything but what printed
    /// or called on it THIS run (an order that exists at this till, which neither surface may
    /// pass). <paramref name="at"/> places it; left about the origin, so the canvas translates
    /// rather than recomputes where each one sits.</summary>
    public static void DrawBody(DrawingContext context, PlanItem item, Rect room, double unit,
        Point? at = null)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(item);
        Point centre = at ?? Centre(item, room);
        Size size = SizeOf(item, unit);
        // Items under one pixel in either dimension are skipped, the same rule DrawItem keeps.
        if (size.Width < 1 || size.Height < 1)
        {
            return;
        }

        var local = new Rect(-size.Width / 2, -size.Height / 2, size.Width, size.Height);
        using (context.PushTransform(
            Matrix.CreateRotation(item.Rotation * Math.PI / 180) * Matrix.CreateTranslation(centre.X, centre.Y)))
        {
            if (item.Decor is { } kind)
            {
                DrawDecor(context, item, kind, local);
            }
            else if (item.Picture is { } photo)
            {
                context.DrawImage(photo, new Rect(photo.Size), local);
            }
            else
            {
                Shape(context, item.Shape, local, new SolidColorBrush(TableFace),
                    new Pen(new SolidColorBrush(TableEdge), 2), 0.12);
            }
        }

        // Scenery carries no caption, matching the live plan.
        if (item.Decor is null)
        {
            DrawCaption(context, item, centre, size);
        }
    }

    /// <summary>One shape's outline and face — the single source of the draw the plan uses and
    /// the back office's drawing tool shares, so choosing a shape there can never paint an
    /// ellipse apart from the one that ends up on the till.</summary>
    public static void DrawOutline(DrawingContext context, TableShape shape, Rect rect,
        IBrush? fill, IPen? pen, double rounding)
        => Shape(context, shape, rect, fill, pen, rounding);

    public override void Render(DrawingContext context)
    {
        (Rect room, double unit) = Frame();
        DrawRoom(context, room);
        if (Festive.Current.Snow)
        {
            HolidayArt.SnowOnWalls(context, room);
        }

        // Two passes paint all scenery first, then every table in list order, so a table always
        // draws over a wall or symbol and the later table in the list lies on top; ItemAt walks
        // the tables backwards to match that order.
        foreach (PlanItem item in _items.Where(PaintedFirst).Concat(_items.Where(static i => !i.Decor.HasValue)))
        {
            // While lifted, the pressed table stays in its place at quarter opacity and its
            // full-strength copy follows the finger as the ghost, so the source seat remains
            // visible during the drag.
            double opacity = _lifted && ReferenceEquals(item, _pressed)
                ? 0.25
                : item.Faded ? FloorColours.FadedAlpha(FloorHex, FadedAlpha) : 1;
            using (context.PushOpacity(opacity))
            {
                DrawItem(context, item, room, unit);
            }

            if (ReferenceEquals(item, _target))
            {
                Size size = SizeOf(item, unit);
                Point centre = Centre(item, room);
                using (context.PushTransform(
                    Matrix.CreateRotation(item.Rotation * Math.PI / 180) * Matrix.CreateTranslation(centre.X, centre.Y)))
                {
                    Shape(context, item.Shape,
                        new Rect(-size.Width / 2 - 6, -size.Height / 2 - 6, size.Width + 12, size.Height + 12),
                        null, new Pen(Ui.Blue, 5), 0.12);
                }
            }
        }

        // The ghost is drawn after the loop so it sits above every table, with a soft shadow
        // offset by (6, 8) to read as picked up.
        if (_lifted && _pressed is { } lifted)
        {
            Size size = SizeOf(lifted, unit);
            context.DrawEllipse(new SolidColorBrush(Color.FromArgb(60, 0, 0, 0)), null,
                _ghost + new global::Avalonia.Vector(6, 8), size.Width / 2, size.Height / 2);
            DrawItem(context, lifted, room, unit, _ghost);
        }
    }

    private void DrawRoom(DrawingContext context, Rect room)
        => DrawRoomOf(context, room, RoomImage, FloorHex, null);

    /// <summary>The floor under the items: the picture when there is one; otherwise a flat field
    /// of the colour the venue chose, crossed by staggered flagstone joints in a shade of that
    /// colour, and edged the way a photograph is edged. <paramref name="tile"/> is the back-office
    /// editor's measure of a flagstone's side; left null on the live plan, which owns the
    /// default. One copy of the picture too — WYSIWYG between the till and the editor.</summary>
    private static void DrawRoomOf(DrawingContext context, Rect room, Bitmap? roomImage, string? floorHex, double? tile)
    {
        if (roomImage is { } image)
        {
            context.DrawImage(image, new Rect(image.Size), room);
        }
        else
        {
            (byte br, byte bg, byte bb) = FloorColours.Rgb(floorHex);
            context.FillRectangle(new SolidColorBrush(Color.FromRgb(br, bg, bb)), room);
            (byte sr, byte sg, byte sb) = FloorColours.Seam(floorHex);
            var seams = new Pen(new SolidColorBrush(Color.FromRgb(sr, sg, sb)),
                Math.Max(1, Math.Round(room.Height / 450)));
            // By default a flagstone is 46 units of a 900-unit-high room, with a minimum of 6
            // pixels, and a slab is 420/46 times as long as it is tall.
            double step = tile ?? Math.Max(6, room.Height * 46 / 900);
            double wander = step * 420 / 46;
            // Every third row of slabs starts the joint off one third along, so no joint is
            // ever the floor's single long one — and, being a property of the row's place in
            // the grid, it holds whatever the room's size.
            int row = 0;
            for (double y = 0; y < room.Height; y += step)
            {
                double top = Math.Floor(room.Y + y) + 0.5;
                // The last row's joints are clipped to the room's bottom so they do not run past
                // the border.
                double bottom = Math.Min(room.Bottom, Math.Floor(room.Y + y + step) + 0.5);
                if (y > 0)
                {
                    // The foot of every slab, laid across the breadth of the room. Half a pixel
                    // off every coordinate, so the stroke centres on the pixel rather than
                    // blurring over two.
                    context.DrawLine(seams, new global::Avalonia.Point(room.X, top),
                        new global::Avalonia.Point(room.Right, top));
                }

                // The first vertical joint of a row starts at 0, wander/3 or 2·wander/3 by row mod
                // 3. Joints at x ≤ 0 are skipped because the room's edge already stands there.
                for (double x = row % 3 * wander / 3; x < room.Width; x += wander)
                {
                    if (x <= 0)
                    {
                        continue;
                    }

                    double left = Math.Floor(room.X + x) + 0.5;
                    context.DrawLine(seams, new global::Avalonia.Point(left, top),
                        new global::Avalonia.Point(left, bottom));
                }

                row++;
            }
        }

        context.DrawRectangle(null, new Pen(new SolidColorBrush(Edge), 1), room);
    }

    private void DrawItem(DrawingContext context, PlanItem item, Rect room, double unit, Point? at = null)
    {
        Point c = at ?? Centre(item, room);
        Size size = SizeOf(item, unit);
        if (size.Width < 1 || size.Height < 1)
        {
            return;
        }

        var local = new Rect(-size.Width / 2, -size.Height / 2, size.Width, size.Height);

        using (context.PushTransform(
            Matrix.CreateRotation(item.Rotation * Math.PI / 180) * Matrix.CreateTranslation(c.X, c.Y)))
        {
            if (item.Decor is { } kind)
            {
                DrawDecor(context, item, kind, local);
            }
            else if (item.Picture is { } photo)
            {
                context.DrawImage(photo, new Rect(photo.Size), local);
            }
            else
            {
                Shape(context, item.Shape, local, new SolidColorBrush(TableFace),
                    new Pen(new SolidColorBrush(TableEdge), 2), 0.12);
            }

            if (item.Heat is { } heat)
            {
                Shape(context, item.Shape, local, new SolidColorBrush(HeatColour(heat)), null, 0.12);
            }
        }

        if (item.Decor is not null)
        {
            // Scenery is scenery: nothing is seated at a fireplace, nothing calls from it, and
            // putting a number on it would only imply that it could be.
            return;
        }

        DrawCaption(context, item, c, size);
        DrawBadge(context, item, unit, c);
        DrawMarkers(context, item, unit, c, size);
    }

    /// <summary>A static venue object (<see cref="PlanItem.Decor"/>), drawn in the same local
    /// frame a table is — about its own centre, rotated with the plan — so the back office's
    /// print preview and the till's plan never part company over what goes on the wall.</summary>
    private static void DrawDecor(DrawingContext context, PlanItem item, FloorObjectKind kind, Rect local)
    {
        switch (kind)
        {
            case FloorObjectKind.Picture:
                if (item.Picture is { } photo)
                {
                    context.DrawImage(photo, new Rect(photo.Size), local);
                }

                break;
            case FloorObjectKind.Shape:
                Shape(context, item.Shape, local,
                    new SolidColorBrush(item.Fill ?? DecorColour),
                    new Pen(new SolidColorBrush(DecorEdge), 1.2), 0.06);
                break;
            case FloorObjectKind.DeadSpace:
                Shape(context, item.Shape, local,
                    new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
                    new Pen(new SolidColorBrush(Color.FromRgb(110, 100, 90)), 1.2) { DashStyle = DashStyle.Dash }, 0);
                // The hatching clip follows the same square-or-ellipse rule as Shape, so hatch
                // lines never cross the dashed outline.
                Geometry clip = item.Shape != TableShape.Square
                    ? new EllipseGeometry(local)
                    : new RectangleGeometry(local);
                using (context.PushGeometryClip(clip))
                {
                    // Diagonal hatching along the front edge, walked in from beyond it.
                    var hatch = new Pen(new SolidColorBrush(Color.FromArgb(150, 110, 100, 90)), 2);
                    // Lines begin one height to the left so the 45-degree strokes also cover the
                    // lower-left corner.
                    for (double x = local.Left - local.Height; x < local.Right; x += 12)
                    {
                        context.DrawLine(hatch, new global::Avalonia.Point(x, local.Bottom),
                            new global::Avalonia.Point(x + local.Height, local.Top));
                    }
                }

                break;
            case FloorObjectKind.Label when !string.IsNullOrWhiteSpace(item.Text):
                double font = Math.Max(6, local.Height * 0.62);
                FormattedText text = Formatted(item.Text!, font, FontWeight.Bold, item.Fill ?? Ink);
                // The second text is scaled by the width ratio; the check that the width is above
                // zero guards that division.
                if (text.Width > local.Width && text.Width > 0)
                {
                    // A wider symbol squeezed back into its own box.
                    text = Formatted(item.Text!, Math.Max(6, font * local.Width / text.Width),
                        FontWeight.Bold, item.Fill ?? Ink);
                }

                Halo(context, text, new global::Avalonia.Point(-text.Width / 2, -text.Height / 2),
                    placedOnPhoto: true, ink: item.Fill ?? Ink);
                break;
        }
    }

    private static void DrawCaption(DrawingContext context, PlanItem item, global::Avalonia.Point c, Size size)
    {
        (double factor, double ceiling) = FloorText.CaptionSize(item.Picture is not null);
        // The name's size follows the smaller side of the item, clamped between 10 and the caption
        // ceiling.
        double top = Math.Clamp(Math.Min(size.Width, size.Height) * factor, 10, ceiling);
        FormattedText name = Formatted(item.Name, top, FontWeight.Bold, Ink);
        FormattedText? sub = string.IsNullOrEmpty(item.SubCaption)
            ? null
            : Formatted(item.SubCaption!, Math.Max(9, top * 0.55), FontWeight.Normal, Muted);
        double y = c.Y - (name.Height + (sub?.Height ?? 0)) / 2;
        // A heat above 0.55 tints the table strongly enough that the caption needs the same halo
        // as text on a photo.
        bool placedOnPhoto = item.Picture is not null || item.Heat > 0.55f;
        Halo(context, name, new global::Avalonia.Point(c.X - name.Width / 2, y), placedOnPhoto, Ink);
        if (sub is not null)
        {
            Halo(context, sub, new global::Avalonia.Point(c.X - sub.Width / 2, y + name.Height), placedOnPhoto, Muted);
        }
    }

    private void DrawMarkers(DrawingContext context, PlanItem item, double unit, global::Avalonia.Point c, Size size)
    {
        double mark = Math.Clamp(Math.Min(size.Width, size.Height) * 0.24, 14, 28);
        var ring = new Pen(Brushes.White, Math.Max(2, mark / 8));

        if (item.State != TableState.Free)
        {
            global::Avalonia.Point pin = EdgeOf(item, unit, c, new global::Avalonia.Vector(0.7071, -0.7071));
            // A held table's pin may wear the holiday ribbon instead; the ribbon drawing decides
            // that, and then nothing more is marked on the table.
            if (item.State == TableState.Held && HolidayArt.DrawTakenMark(context, new Rect(pin.X - mark / 2, pin.Y - mark / 2, mark, mark)))
            {
                return;
            }

            Color fill = ((ISolidColorBrush)Colour(item.State)).Color;
            context.DrawEllipse(new SolidColorBrush(fill), ring, pin, mark / 2, mark / 2);
        }

        if (item.HasNote)
        {
            global::Avalonia.Point pin = EdgeOf(item, unit, c, new global::Avalonia.Vector(-0.7071, -0.7071));
            context.DrawEllipse(new SolidColorBrush(Warning), ring, pin, mark / 2, mark / 2);
            FormattedText icon = Formatted("✎", mark * 0.55, FontWeight.Bold, Ink);
            context.DrawText(icon, new global::Avalonia.Point(pin.X - icon.Width / 2, pin.Y - icon.Height / 2));
        }

        // Kitchen outranks reservation so a ready food round is never hidden behind a booking.
        // A call outranks both.
        global::Avalonia.Point label = EdgeOf(item, unit, c, new global::Avalonia.Vector(0, -1));
        if (!string.IsNullOrEmpty(item.Call))
        {
            // Calls whose text begins with "QR" are drawn blue, and all other calls are drawn red.
            Color back = item.Call.StartsWith("QR", StringComparison.Ordinal) ? QrBlue : Danger;
            Pill(context, item.Call, label, Color.FromArgb(_blinkOn ? (byte)255 : (byte)110, back.R, back.G, back.B), Colors.White);
        }
        else if (!string.IsNullOrEmpty(item.Kitchen))
        {
            Pill(context, item.Kitchen, label, item.KitchenAlarm ? Danger : Kitchen, Colors.White);
        }
        else if (!string.IsNullOrEmpty(item.Reservation))
        {
            Pill(context, "◷ " + item.Reservation, label, Reserved, Colors.White);
        }
    }

    /// <summary>An item's heat as a tint painted over its shape: a faint amber at 0, turning
    /// red and increasingly opaque as the measure climbs.</summary>
    public static Color HeatColour(float heat)
    {
        // Heat is clamped to the range 0 to 1. At 1 the tint is the Danger red at alpha 220, and
        // at 0 it is amber at alpha 70.
        float scaled = Math.Clamp(heat, 0f, 1f);
        return Color.FromArgb((byte)Math.Round(70 + 150 * scaled),
            Mix(255, 198), Mix(224, 40), Mix(130, 40));

        byte Mix(int from, int to) => (byte)Math.Round(from + (to - from) * scaled);
    }

    public static IBrush Colour(TableState state) => state switch
    {
        TableState.Seated => Ui.Brush("#1565C0"),         // blue
        TableState.BillRequested => Ui.Brush("#F09614"),  // orange
        TableState.Ordered => Ui.Brush("#54606E"),        // grey
        TableState.Paying => Ui.Brush("#6A1B9A"),         // purple
        TableState.Held => Ui.Brush("#D32F2F"),           // red
        _ => Ui.Brush("#FAFBFC"),                         // free
    };

    private static void Shape(DrawingContext context, TableShape shape, Rect rect, IBrush? fill, IPen? pen,
        double rounding)
    {
        if (shape == TableShape.Square)
        {
            // Rounding is a fraction of the shorter side. For example, 0.12 on an 80×50 table
            // gives a corner radius of 6.
            double radius = Math.Min(rect.Width, rect.Height) * rounding;
            context.DrawRectangle(fill, pen, rect, radius, radius);
        }
        else
        {
            context.DrawEllipse(fill, pen, rect.Center, rect.Width / 2, rect.Height / 2);
        }
    }

    private static void Pill(DrawingContext context, string text, global::Avalonia.Point centre, Color back, Color fore)
    {
        FormattedText f = Formatted(text, 12, FontWeight.Bold, fore);
        var pill = new Rect(centre.X - f.Width / 2 - 7, centre.Y - f.Height / 2 - 2, f.Width + 14, f.Height + 4);
        context.DrawRectangle(new SolidColorBrush(back), null, pill, pill.Height / 2, pill.Height / 2);
        context.DrawText(f, new global::Avalonia.Point(pill.X + 7, pill.Y + 2));
    }

    private static FormattedText Formatted(string text, double size, FontWeight weight, Color colour)
        => new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(Fonts.Sans, FontStyle.Normal, weight), size, new SolidColorBrush(colour));

    private static void Halo(DrawingContext context, FormattedText text, global::Avalonia.Point at, bool placedOnPhoto, Color ink)
    {
        if (placedOnPhoto)
        {
            Geometry? outline = text.BuildGeometry(at);
            if (outline is not null)
            {
                // The halo contrasts with the ink. Ink whose weighted luminance is above 150 is
                // light, so it gets a dark halo; dark ink gets a light halo.
                Color halo = ink.R * 0.299 + ink.G * 0.587 + ink.B * 0.114 > 150
                    ? Color.FromArgb(170, 0, 0, 0)
                    : Color.FromArgb(230, 255, 255, 255);
                context.DrawGeometry(null,
                    new Pen(new SolidColorBrush(halo), Math.Max(3, text.Height / 6))
                    {
                        LineJoin = PenLineJoin.Round
                    }, outline);
            }
        }

        context.DrawText(text, at);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Any leftover press or hold timer from an earlier gesture is cleared before a new one
        // starts.
        EndPress();

        PointerPoint point = e.GetCurrentPoint(this);
        _pressAt = point.Position;
        PlanItem? hit = ItemAt(_pressAt);
        if (hit is null)
        {
            return;
        }

        e.Handled = true;
        // A right-click is an immediate hold and skips the timer and capture, so it cannot lift or
        // drag.
        if (point.Properties.IsRightButtonPressed)
        {
            TableHeld?.Invoke(hit);
            return;
        }

        _pressed = hit;
        // Capture keeps move and release events coming here even when the finger leaves the
        // control mid-drag.
        e.Pointer.Capture(this);
        _hold = DispatcherTimer.RunOnce(() =>
        {
            _lifted = true;
            _ghost = _pressAt;
            InvalidateVisual();
        }, TimeSpan.FromMilliseconds(HoldMilliseconds));
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_pressed is null)
        {
            return;
        }

        global::Avalonia.Point position = e.GetPosition(this);
        if (_lifted)
        {
            _ghost = position;
            PlanItem? over = ItemAt(position);
            // Hovering over the lifted table itself is not a target, which is checked by Id, so
            // dropping a table on itself never raises TableDropped.
            _target = over is not null && over.Id != _pressed.Id ? over : null;
            InvalidateVisual();
            return;
        }

        // A move of more than 12 pixels before the hold timer fires cancels the press. Such a
        // gesture is a scroll or slip, so it is neither a tap nor a hold.
        if (global::Avalonia.Point.Distance(position, _pressAt) > 12)
        {
            EndPress();
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);

        PlanItem? pressed = _pressed;
        if (pressed is null)
        {
            return;
        }

        global::Avalonia.Point point = e.GetPosition(this);
        bool wasLifted = _lifted;
        PlanItem? target = _target;
        // The same 12-pixel threshold applies after a lift. A lift released near where it started,
        // over no other table, counts as a hold, not as an abandoned drag.
        bool moved = global::Avalonia.Point.Distance(point, _pressAt) > 12;

        // The state is read into locals first because EndPress clears _pressed, _lifted and
        // _target.
        EndPress();
        e.Pointer.Capture(null);

        if (wasLifted)
        {
            if (target is not null)
            {
                TableDropped?.Invoke(pressed, target);
            }
            else if (!moved)
            {
                TableHeld?.Invoke(pressed);
            }

            return;
        }

        // A tap fires only if the release lands on the same table as the press, so sliding off
        // before letting go cancels it.
        PlanItem? tapped = ItemAt(point);
        if (tapped is not null && tapped.Id == pressed.Id)
        {
            TableTapped?.Invoke(tapped);
        }
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // Losing capture, for example to another control or a window change, abandons the gesture
        // with no tap, hold or drop.
        EndPress();
    }

    private void EndPress()
    {
        _hold?.Dispose();
        _hold = null;

        // The view is redrawn only if something visible changed. A press that was never lifted
        // painted nothing extra.
        bool hadState = _lifted || _target is not null;
        _pressed = null;
        _lifted = false;
        _target = null;
        if (hadState)
        {
            InvalidateVisual();
        }
    }

    private static Point EdgeOf(PlanItem item, double unit, global::Avalonia.Point centre, global::Avalonia.Vector direction)
    {
        Size s = SizeOf(item, unit);
        double angle = item.Rotation * Math.PI / 180;
        // Rotate the direction into the shape's own frame so the pin sits on its actual perimeter.
        double lx = direction.X * Math.Cos(angle) + direction.Y * Math.Sin(angle);
        double ly = -direction.X * Math.Sin(angle) + direction.Y * Math.Cos(angle);
        // The half-sizes are floored at 0.5 so a degenerate item still gives a finite, non-zero
        // pin distance.
        double rx = Math.Max(0.5, s.Width / 2);
        double ry = Math.Max(0.5, s.Height / 2);
        double t;
        if (item.Shape == TableShape.Square)
        {
            // A zero component would divide by zero, so that axis is treated as never reached and
            // the other axis alone sets the distance to the square's edge.
            double tx = Math.Abs(lx) < 1e-9 ? double.MaxValue : rx / Math.Abs(lx);
            double ty = Math.Abs(ly) < 1e-9 ? double.MaxValue : ry / Math.Abs(ly);
            t = Math.Min(tx, ty);
        }
        else
        {
            // This is the ray–ellipse intersection: a unit direction (lx, ly) meets the ellipse
            // x²/rx² + y²/ry² = 1 at distance t. For rx = ry = 20 and the diagonal direction, t =
            // 20.
            t = 1 / Math.Sqrt(lx / rx * (lx / rx) + ly / ry * (ly / ry));
        }

        // The distance is found in the item's own frame but applied along the unrotated direction,
        // because rotation keeps lengths, so the pin lands on the rotated perimeter.
        return new global::Avalonia.Point(centre.X + direction.X * t, centre.Y + direction.Y * t);
    }

    public PlanItem? ItemAt(global::Avalonia.Point point)
    {
        (Rect room, double unit) = Frame();

        // Scenery is never the thing to lift. The topmost table is drawn last, so the walk goes
        // backwards; a second pass grows every footprint for a finger.
        return _items.Where(static i => !i.Decor.HasValue).Reverse().FirstOrDefault(i => Hit(i, room, unit, point, 0))
            ?? _items.Where(static i => !i.Decor.HasValue).Reverse().FirstOrDefault(i => Hit(i, room, unit, point, 8));
    }

    private static bool Hit(PlanItem item, Rect room, double unit, global::Avalonia.Point point, double slop)
    {
        global::Avalonia.Point c = Centre(item, room);
        Size s = SizeOf(item, unit);
        double angle = item.Rotation * Math.PI / 180;
        double dx = point.X - c.X;
        double dy = point.Y - c.Y;
        // This undoes the item's rotation so the point can be tested against an axis-aligned
        // footprint. It is the inverse of the transform the drawing pushes.
        double x = dx * Math.Cos(angle) + dy * Math.Sin(angle);
        double y = -dx * Math.Sin(angle) + dy * Math.Cos(angle);
        double rx = s.Width / 2 + slop;
        double ry = s.Height / 2 + slop;
        // A zero-sized item with no slop has no footprint and never counts as hit.
        if (rx <= 0 || ry <= 0)
        {
            return false;
        }

        // Every shape other than Square is tested as an ellipse, matching what Shape draws.
        return item.Shape != TableShape.Square
            ? x * x / (rx * rx) + y * y / (ry * ry) <= 1
            : Math.Abs(x) <= rx && Math.Abs(y) <= ry;
    }
}
