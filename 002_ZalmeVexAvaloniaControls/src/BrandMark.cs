using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Controls;

/// <summary>
/// The "ns" + "Oxygen" word-mark beside an orange tile with a white O. On a
/// holiday the word takes the occasion's font, colours and decorations.
/// </summary>
public sealed class BrandMark : Control
{
    private const string Light = "ns";
    private const string Heavy = "Oxygen";
    private const double WordSize = 32;

    /// <summary>
    /// Caches each font lookup by name, so the system font list is scanned once per family for the
    /// life of the process.
    /// </summary>
    private static readonly Dictionary<string, bool> InstalledFonts = [];

    public BrandMark()
    {
        Height = 46;

        // The festive word is wider or narrower than the plain one, so the size is measured again
        // before each repaint.
        Festive.Follow(this, InvalidateMeasure);
    }

    /// <summary>The side of the plain mark's tile.</summary>
    private double Box => Math.Max(12, Bounds.Height > 0 ? Bounds.Height : Height);

    private double Gap => Math.Round(Box * 0.22);

    /// <summary>
    /// With the default height of 46, this is round(36.8) = 37, about four fifths of the plain
    /// tile.
    /// </summary>
    private double FestiveTile => Math.Max(10, Math.Round(Box * 0.8));

    protected override Size MeasureOverride(Size availableSize)
    {
        // On a festival the mark is the tile and the festive words beside it.
        if (Festive.Current.IsOn)
        {
            // Measuring calls the same routine as drawing but with no context, so both passes
            // agree on the width.
            return new Size(FestiveTile + Math.Round(FestiveTile * 0.22) + Math.Ceiling(FestiveWords(null, 0, 0)), Height);
        }

        return new Size(Box + Gap + Words(Ui.Serif, WordSize).Width, Height);
    }

    public override void Render(DrawingContext g)
    {
        if (Festive.Current.IsOn)
        {
            var tile = FestiveTile;
            // Sits the smaller tile against the bottom of the plain box, so its base lines up with
            // the plain mark.
            var tileBox = new Rect(0, Box - tile, tile, tile);

            DrawTile(g, tileBox);
            FestiveWords(g, tile + Math.Round(tile * 0.22), tileBox.Y + tile / 2);
            HolidayArt.DrawTileDecoration(g, tileBox, Festive.Current.Occasion);
            return;
        }

        var box = new Rect(0, 0, Box, Box);

        // A deep orange square with a white "O".
        DrawTile(g, box);

        // Two weights of one word — the light part "ns", the heavy part "Oxygen" —
        // not a gap, so they are written as the one thing they are.
        var light = Ui.Formatted(Light, WordSize, Ui.White, FontWeight.Bold, Ui.Serif);
        var heavy = Ui.Formatted(Heavy, WordSize, Ui.Orange, FontWeight.Bold, Ui.Serif);

        // The light part's height sets the vertical position for both parts, so they share one
        // baseline.
        var y = (Box - light.Height) / 2;

        g.DrawText(light, new Point(Gap + Box, y));
        // The heavy part starts where the light part ends, including any trailing space, so the
        // two read as one word.
        g.DrawText(heavy, new Point(Gap + Box + light.WidthIncludingTrailingWhitespace, y));
    }

    /// <summary>
    /// The word as both passes measure it, before any of it is drawn — a bare
    /// wordmark without its colours.
    /// </summary>
    private static Size Words(FontFamily family, double size)
    {
        var light = Ui.Formatted(Light, size, Ui.White, FontWeight.Bold, family);
        var heavy = Ui.Formatted(Heavy, size, Ui.White, FontWeight.Bold, family);

        return new Size(light.WidthIncludingTrailingWhitespace + heavy.WidthIncludingTrailingWhitespace, Math.Max(light.Height, heavy.Height));
    }

    /// <summary>The rounded orange tile with its white O, settled into the box's middle.</summary>
    private static void DrawTile(DrawingContext g, Rect box)
    {
        // The corner radius grows with the tile, but never below 2: a 46 tile gets about 5.06.
        var ring = Math.Max(2, box.Width * 0.11);

        g.DrawRectangle(Ui.Orange, null, box, ring, ring);

        var o = Ui.Formatted("O", box.Height * 0.65, Ui.White, FontWeight.Bold, null);
        // The small downward nudge of 3% of the height settles the O in the visual middle of the
        // tile.
        g.DrawText(o, new Point(box.X + (box.Width - o.Width) / 2, box.Y + box.Height * 0.03 + (box.Height - o.Height) / 2));
    }

    // ── On a holiday ──────────────────────────────────────────────────────────

    /// <summary>
    /// Draws the festive word, or only measures it, and returns its whole width.
    /// </summary>
    /// <param name="g">Where it is drawn, or null to only measure.</param>
    /// <param name="left">Where the word begins.</param>
    /// <param name="middle">The height the word sits at the middle of.</param>
    private double FestiveWords(DrawingContext? g, double left, double middle)
    {
        // The theme's own typeface, falling back to the serif face where it is not
        // installed.
        var (family, size, bold) = Festive.Current.Occasion switch
        {
            Occasion.July when Festive.Current.Theme == 3 => ("Segoe Print", 0.56, true),
            Occasion.July when Festive.Current.Theme == 4 => ("Ink Free", 0.62, true),
            Occasion.November when Festive.Current.Theme is 0 or 4 => ("Segoe Script", 0.58, false),
            Occasion.November when Festive.Current.Theme == 1 => ("Gabriola", 0.8, true),
            _ => (null as string, 0.62, true),
        };

        // Writes the answer back on the first lookup so later repaints skip the scan.
        static bool Installed(string family) =>
            InstalledFonts.TryGetValue(family, out var known)
                ? known
                : InstalledFonts[family] = FontManager.Current.SystemFonts.Any(f =>
                    string.Equals(f.Name, family, StringComparison.OrdinalIgnoreCase));

        var face = family is not null && Installed(family) ? new FontFamily(family) : Ui.Serif;

        // Once the serif fallback is used, the theme's own size and weight no longer fit, so the
        // default ones are restored.
        if (face == Ui.Serif)
        {
            size = 0.62;
            bold = true;
        }

        var weight = bold ? FontWeight.Bold : FontWeight.Normal;
        // Each theme's factor is scaled by this: 0.62 gives about 32, the plain mark's word size.
        var em = 51.612903225806456;

        FormattedText Cut(string text, IBrush brush) => Ui.Formatted(text, em * size, brush, weight, face);
        double CutWidth(char ch) => Cut(ch.ToString(), Ui.White).WidthIncludingTrailingWhitespace;

        // Middled rather than topped, against the height of the heavy word.
        var top = Cut(Heavy, Ui.White).Height;
        var y = middle - top / 2;
        var x = left;

        var light = Cut(Light, Ui.White);
        if (g is not null)
        {
            g.DrawText(light, new Point(x, y));
        }

        x += light.WidthIncludingTrailingWhitespace;

        // Where "ns" ends, for the decorations placed after it.
        var lightEnd = x;

        // On this theme a heart stands in for the O.
        var heartForO = Festive.Current.Occasion == Occasion.November && Festive.Current.Theme == 3;
        // On the heart theme the O is drawn as a heart, so only the remaining letters are set as
        // text.
        var rest = heartForO ? "xygen" : Heavy;

        if (heartForO)
        {
            var heart = top * 0.36;

            if (g is not null)
            {
                HolidayArt.Heart(g, new Point(x + heart * 1.3, middle + heart * 0.15), heart, HolidayArt.Red, 1, false);
            }

            // Makes room for the heart, wider than the heart's own size so it does not crowd the
            // letters.
            x += heart * 2.7;
        }

        // Where the letters are coloured one by one, the word's width is the sum of
        // its letters' own widths, the way they are drawn.
        var colours = LetterColours(Festive.Current);
        // Per-letter drawing loses kerning, so the width is summed the same way or the decorations
        // and measurement would drift.
        var advance = colours is null ? Cut(rest, Ui.White).WidthIncludingTrailingWhitespace : rest.Sum(CutWidth);

        if (g is not null)
        {
            // A soft glow behind the letters.
            if (Glow(Festive.Current) is { } gold)
            {
                var geometry = Cut(rest, Ui.White).BuildGeometry(new Point(x, y));

                if (geometry is not null)
                {
                    // Five strokes from widest to narrowest, each faint, stack into a glow that is
                    // strongest nearest the letters.
                    for (var width = 5; width >= 1; width--)
                    {
                        g.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromArgb(22, gold.R, gold.G, gold.B)), width * em / 22, lineJoin: PenLineJoin.Round), geometry);
                    }
                }
            }

            // Letter by letter in the theme's colours, one theme lifting alternate
            // letters; otherwise the word in one brush.
            if (colours is not null)
            {
                var cx = x;

                for (var i = 0; i < rest.Length; i++)
                {
                    var lift = Festive.Current.Occasion == Occasion.July && Festive.Current.Theme == 0
                        ? (i % 2 == 0 ? -0.08 : 0.06) * em
                        : 0;

                    // Colours repeat in turn when the word is longer than the list: with two
                    // colours the letters alternate.
                    var ch = Cut(rest[i].ToString(), new SolidColorBrush(colours[i % colours.Length]));
                    g.DrawText(ch, new Point(cx, y + lift));
                    cx += ch.WidthIncludingTrailingWhitespace;
                }
            }
            else
            {
                // The brush's rectangle is at least 1 by 1, so a gradient never gets a zero-length
                // axis.
                g.DrawText(Cut(rest, Brush(Festive.Current, new Rect(x, y, Math.Max(1, advance), Math.Max(1, top)))), new Point(x, y));
            }
        }

        x += advance;

        // Then the theme's decoration around the word.
        if (g is not null)
        {
            // Anchors decorations just past "ns", over the start of the heavy part.
            var dot = new Point(lightEnd + top * 0.36, y);

            switch (Festive.Current.Occasion, Festive.Current.Theme)
            {
                case (Occasion.January, 0) or (Occasion.February, 3):
                    HolidayArt.Snowflake(g, new Point(lightEnd + top * 0.15, y + top * 0.02), top * 0.14, Colors.White);
                    HolidayArt.Snowflake(g, new Point(lightEnd + advance * 0.62, y - top * 0.02), top * 0.11, Colors.White);
                    HolidayArt.Snowflake(g, new Point(x + top * 0.12, middle + top * 0.32), top * 0.12, Colors.White);
                    break;

                case (Occasion.January, 2):
                    HolidayArt.Star(g, new Point(x + top * 0.18, y + top * 0.12), top * 0.2, HolidayArt.Gold, 1);
                    break;

                case (Occasion.February, 2):
                    HolidayArt.Star(g, new Point(dot.X, y + top * 0.02), top * 0.22, HolidayArt.Gold, 1);
                    break;

                case (Occasion.July, 2):
                    g.DrawRectangle(new SolidColorBrush(Color.FromRgb(250, 250, 250)), null, new Rect(dot.X - top * 0.05, y - top * 0.12, top * 0.1, top * 0.3));
                    g.DrawEllipse(new SolidColorBrush(Color.FromRgb(255, 179, 0)), null, new Point(dot.X, y - top * 0.2), top * 0.06, top * 0.1);
                    break;

                case (Occasion.November, 2):
                    HolidayArt.Flower(g, new Point(dot.X, y + top * 0.02), top * 0.2, HolidayArt.Pink);
                    break;
            }
        }

        // The extra 0.3 of the word's height leaves room for decorations that hang past the last
        // letter.
        return x - left + top * 0.3;
    }

    /// <summary>
    /// The colour each letter of the word is drawn in, where the theme colours the
    /// letters one by one rather than the word as one; null otherwise.
    /// </summary>
    private static Color[]? LetterColours(HolidayLook look) =>
        look.Occasion switch
        {
            Occasion.January when look.Theme == 3 => [HolidayArt.Red, HolidayArt.Gold, Color.FromRgb(66, 165, 245), Color.FromRgb(102, 187, 106)],
            Occasion.February when look.Theme == 4 => [HolidayArt.Red, Color.FromRgb(67, 160, 71)],
            Occasion.July when look.Theme == 0 => [HolidayArt.Orange, HolidayArt.Gold, Color.FromRgb(255, 138, 61), Colors.White],
            Occasion.July when look.Theme == 1 => [HolidayArt.Orange, HolidayArt.Gold, Color.FromRgb(66, 165, 245), Color.FromRgb(102, 187, 106), Color.FromRgb(236, 64, 122), Color.FromRgb(255, 138, 61)],
            _ => null,
        };

    /// <summary>
    /// The glow settled behind the word on the themes that have one.
    /// </summary>
    private static Color? Glow(HolidayLook look) =>
        look.Occasion switch
        {
            Occasion.January when look.Theme == 4 => Color.FromRgb(255, 140, 40),
            Occasion.February when look.Theme == 1 => Color.FromRgb(255, 179, 0),
            _ => null,
        };

    /// <summary>
    /// The brush the festive word is drawn with when its letters share one.
    /// </summary>
    private static IBrush Brush(HolidayLook look, Rect word)
    {
        IBrush Solid(Color colour) => new SolidColorBrush(colour, 1);

        IBrush Down(Color[] colours) => Gradient(word.TopLeft, word.BottomLeft, colours);

        IBrush Across(Color[] colours) => Gradient(word.TopLeft, word.TopRight, colours);

        return look.Occasion switch
        {
            Occasion.January when look.Theme == 1 => Down([Color.FromRgb(255, 243, 196), HolidayArt.Gold, Color.FromRgb(199, 145, 0)]),
            Occasion.January when look.Theme == 2 => Down([Colors.White, Color.FromRgb(207, 216, 220), Color.FromRgb(144, 164, 174)]),
            Occasion.January when look.Theme == 4 => Solid(Color.FromRgb(255, 183, 77)),
            Occasion.February when look.Theme == 0 => Down([Color.FromRgb(129, 199, 132), Color.FromRgb(46, 125, 50)]),
            Occasion.February when look.Theme == 1 => Solid(Color.FromRgb(255, 204, 128)),
            Occasion.February when look.Theme == 3 => Down([Colors.White, Color.FromRgb(187, 222, 251), Color.FromRgb(100, 181, 246)]),
            Occasion.July when look.Theme == 4 => Across([HolidayArt.Orange, HolidayArt.Gold, Color.FromRgb(236, 64, 122)]),
            Occasion.November when look.Theme == 0 => Down([Color.FromRgb(255, 138, 128), HolidayArt.Red]),
            Occasion.November when look.Theme == 1 => Solid(Color.FromRgb(244, 143, 177)),
            Occasion.November when look.Theme == 2 => Solid(HolidayArt.Pink),
            Occasion.November when look.Theme == 3 => Solid(Color.FromRgb(239, 83, 80)),
            Occasion.November when look.Theme == 4 => Across([Color.FromRgb(244, 143, 177), Color.FromRgb(255, 245, 157)]),
            _ => Ui.Orange,
        };
    }

    private static LinearGradientBrush Gradient(Point from, Point to, Color[] colours)
    {
        var brush = new LinearGradientBrush { StartPoint = new RelativePoint(from, RelativeUnit.Absolute), EndPoint = new RelativePoint(to, RelativeUnit.Absolute) };

        for (var i = 0; i < colours.Length; i++)
        {
            // Stops are spread evenly from 0 to 1: three colours fall at 0, 0.5 and 1. Every
            // caller passes at least two, because one would divide by zero.
            brush.GradientStops.Add(new GradientStop(colours[i], i / (double)(colours.Length - 1)));
        }

        return brush;
    }
}

/// <summary>
/// The till's festive look, published process-wide for every surface to follow.
/// </summary>
public static class Festive
{
    /// <summary>
    /// Starts with no holiday, so the plain mark shows until a watch or tick says otherwise.
    /// </summary>
    private static HolidayLook _current = HolidayLook.None;
    private static HolidayWatch? _watch;
    private static DispatcherTimer? _timer;
    private static Action<string>? _greet;
    private static Func<DateTime> _trusted = () => DateTime.Now;

    /// <summary>Raised whenever the look actually changes.</summary>
    public static event EventHandler? Changed;

    /// <summary>The look every surface currently follows.
    /// <see cref="HolidayLook.None"/> until the first <see cref="Look"/> or
    /// <see cref="Watch"/> says otherwise.</summary>
    public static HolidayLook Current
    {
        get => _current;
        set
        {
            // A real change notifies; the same look again does not.
            if (value == _current)
            {
                return;
            }

            _current = value;
            Changed?.Invoke(null, EventArgs.Empty);
        }
    }

    /// <summary>The trusted day, through the same source the watch reads.</summary>
    public static DateTime Now() => Holidays.Now(_trusted());

    /// <summary>Reads the look off <paramref name="trusted"/> once and, from then on, on a
    /// timer; a second call retargets the source and greeter and keeps the existing
    /// timer.</summary>
    /// <param name="trusted">The trusted source <see cref="HolidayWatch"/> reads.</param>
    /// <param name="greet">Called with a celebration's greeting when one is due.</param>
    public static void Watch(Func<DateTime> trusted, Action<string>? greet = null)
    {
        ArgumentNullException.ThrowIfNull(trusted);

        _trusted = trusted;
        // A new call replaces the watch with one over the new source, but keeps the timer already
        // running.
        _watch = new HolidayWatch(trusted);
        Current = _watch.Look;
        // Passing no greeter keeps the earlier one rather than silencing greetings.
        _greet = greet ?? _greet;

        if (_timer is null)
        {
            // Ticks run on the UI dispatcher at background priority, so look changes and repaints
            // stay on the UI thread.
            _timer = new DispatcherTimer(HolidayWatch.Every, DispatcherPriority.Background, (_, _) => Look());
            _timer.Start();
        }
    }

    /// <summary>One tick of the watch: recomputes the look, and hands any greeting the
    /// watch reports to the greeter.</summary>
    public static void Look()
    {
        if (_watch is null)
        {
            // Before any watch is set, a tick still works the look out from the day alone, with no
            // greeting.
            Current = Holidays.At(Now());
            return;
        }

        (var look, var greeting) = _watch.Check();
        Current = look;

        if (greeting is not null)
        {
            _greet?.Invoke(greeting);
        }
    }

    /// <summary>Repaints a drawn control on every change of look while it is attached to
    /// the visual tree.</summary>
    /// <param name="also">Called before the repaint, when the control's own metrics
    /// change with the look.</param>
    public static void Follow(Visual control, Action? also = null)
    {
        ArgumentNullException.ThrowIfNull(control);

        void Apply(object? sender, EventArgs e)
        {
            also?.Invoke();
            control.InvalidateVisual();
        }

        // The handler is subscribed only while the control is attached, so the static event does
        // not keep detached controls alive.
        control.AttachedToVisualTree += (_, _) => Changed += Apply;
        control.DetachedFromVisualTree += (_, _) => Changed -= Apply;
    }
}
