using Avalonia;
using Avalonia.Media;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Controls;

/// <summary>
/// The login screen behind the window: the painting, the faint atom symbol, and the lights
/// floating around it.
/// </summary>
/// <remarks>
/// <para>
/// Every position in here is derived from the window and the login card alone, and every
/// dimension is scaled by how much of the 700-pixel-tall frame the window has, so a large window
/// shows the same picture a small one does.
/// </para>
/// <para>
/// What sits left of the card is scaled by the room there is (467 pixels in the frame); when
/// that room gets too small, the symbol and its lights are left out.
/// </para>
/// </remarks>
public static class LoginAtom
{
    private const double Strength = 0.6;

    private static System.Drawing.RectangleF R(Rect r) =>
        new((float)r.X, (float)r.Y, (float)r.Width, (float)r.Height);

    /// <summary>
    /// Where the atom belongs and how large it should be for this window and card, or
    /// <c>null</c> when nothing can be drawn yet.
    /// </summary>
    public static (Point Centre, double Scale)? Layout(Rect area, Rect card)
    {
        // Null from the geometry means nothing can be placed yet, and the caller gets null as
        // well.
        if (AtomGeometry.Layout(R(area), R(card)) is not ({ } centre, var scale))
        {
            return null;
        }

        return (new Point(centre.X, centre.Y), scale);
    }

    /// <summary>Paints the painting for the current window size.</summary>
    public static void DrawBackground(DrawingContext g, Rect area, Rect card)
    {
        ArgumentNullException.ThrowIfNull(g);
        // A window with no width or height yet is left unpainted rather than given a zero scale.
        if (area.Width <= 0 || area.Height <= 0)
        {
            return;
        }

        Background(g, area);
        // Scale against the 700-pixel frame: a 1050-pixel-tall window gives s = 1.5.
        double s = area.Height / 700.0;
        Left(g, area, card, s);
        Lights(g, area, card, s);
    }

    private static void Background(DrawingContext g, Rect area)
    {
        g.FillRectangle(new SolidColorBrush(Color.FromRgb(0x14, 0x1B, 0x23)), area);

        // The wash reaches past the page, so its edge is further out than the corners.
        double radius = Math.Max(area.Width, area.Height) * 1.05;
        var centre = new Point(area.X + (area.Width * 0.72), area.Y + (area.Height * 0.45));

        // The clip keeps the oversized ellipse from painting outside the window.
        using (g.PushClip(area))
        {
            g.DrawEllipse(
                new RadialGradientBrush
                {
                    GradientStops =
                    {
                        new GradientStop(Color.FromRgb(0x2A, 0x38, 0x46), 0d),
                        new GradientStop(Color.FromRgb(0x1F, 0x2A, 0x36), 0.55),
                        new GradientStop(Color.FromRgb(0x14, 0x1B, 0x23), 1d),
                    },
                },
                null,
                centre,
                radius,
                radius * 0.8);
        }
    }

    /// <summary>The faint symbol left of the card: O, its charge, and its configuration below.</summary>
    private static void Left(DrawingContext g, Rect area, Rect card, double s)
    {
        // The left scale is the smaller of the height scale and the room beside the card: a card
        // starting 233 pixels in gives about 0.5.
        double l = Math.Min(s, Math.Max(0d, card.Left - area.X) / 467d);
        double X(double x) => area.X + x * l;
        double Y(double y) => area.Y + y * s;

        // Below 0.05 the symbol would be unreadably small, so it is left out.
        if (l < 0.05)
        {
            return;
        }

        var faint = new SolidColorBrush(Color.FromArgb(0x0F, 0xFF, 0xFF, 0xFF));
        var dim = new SolidColorBrush(Color.FromArgb(0x38, 0xFF, 0xFF, 0xFF));

        FormattedText symbol = Ui.Formatted("O", 150d * l, faint, FontWeight.Light, null);
        // Moving up by 0.93 of the font size sets the letter's base near frame row 250.
        g.DrawText(symbol, new Point(X(70d), Y(250d) - 150d * l * 0.93));
        g.DrawText(Ui.Formatted("2", 80d * l, faint, FontWeight.Light, null),
                   new Point(X(70d) + symbol.WidthIncludingTrailingWhitespace + 4d * l, Y(250d) - 80d * l * 0.55));
        g.DrawText(Ui.Formatted("1s²  2s²  2p⁴", 18d * l, dim, FontWeight.Normal, null),
                   new Point(X(76d), Y(304d)));
    }

    /// <summary>
    /// The lights: a cluster left of the card, drawn only when there is room for it, and two more
    /// on the right that are always there.
    /// </summary>
    private static void Lights(DrawingContext g, Rect area, Rect card, double s)
    {
        // The same factor as the symbol, so the left cluster and the symbol vanish together.
        double l = Math.Min(s, Math.Max(0d, card.Left - area.X) / 467d);
        (double X, double Y, double Radius, double Opacity)[] left =
        [
            (150d, 520d, 95d, 0.55),
            (330d, 430d, 60d, 0.4),
            (80d, 330d, 40d, 0.3),
            (380d, 600d, 45d, 0.3),
            (250d, 150d, 70d, 0.22),
        ];

        // Same 0.05 cut-off as the symbol, so a cramped window shows neither.
        if (l >= 0.05)
        {
            foreach ((double x, double y, double radius, double opacity) in left)
            {
                Light(g, new Point(area.X + x * l, area.Y + y * s), radius * l, opacity);
            }
        }

        // These two follow the window edge and the card's right side and use only the height
        // scale, so they stay even when the left side is hidden.
        Light(g, new Point(area.Right - 56d * s, area.Y + 120d * s), 55d * s, 0.22);
        Light(g, new Point(card.Right + 61d * s, area.Y + 600d * s), 65d * s, 0.25);
    }

    /// <summary>
    /// One soft orb: a warm radial gradient that fades out to nothing at its edge.
    /// </summary>
    private static void Light(DrawingContext g, Point centre, double radius, double opacity)
    {
        // An orb under one pixel would not show, so it is skipped.
        if (radius < 1d)
        {
            return;
        }

        g.DrawEllipse(
            new RadialGradientBrush
            {
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(A(0.90 * opacity), 0xE8, 0xC7, 0x9A), 0d),
                    new GradientStop(Color.FromArgb(A(0.75 * opacity), 0xD9, 0xA8, 0x6E), 0.45),
                    new GradientStop(Color.FromArgb(A(0.35 * opacity), 0xC9, 0x8D, 0x4E), 0.75),
                    new GradientStop(Color.FromArgb(0x00, 0xB8, 0x76, 0x3A), 1d),
                },
            },
            null,
            centre,
            radius,
            radius);
    }

    /// <summary>
    /// A round orb with a single highlight toward its upper left — a disc with its own shine.
    /// </summary>
    private static void Shiny(DrawingContext g, Point c, double radius, Color light, Color dark, double alpha)
    {
        var rect = new Rect(c.X - radius, c.Y - radius, radius * 2d, radius * 2d);
        g.DrawEllipse(HolidayArt.Shine(rect, new Point(c.X - radius * 0.3, c.Y - radius * 0.3),
            HolidayArt.Fade(light, alpha), HolidayArt.Fade(dark, alpha)), null, c, radius, radius);
    }

    /// <summary>Turns an opacity into an alpha byte, clamped and rounded.</summary>
    private static byte A(double opacity) => (byte)Math.Round(Math.Clamp(opacity, 0d, 1d) * 255d);

    private static readonly Color Orange = Color.FromRgb(0xFF, 0x5A, 0x00);

    /// <summary>   
    /// The inactive text colour.
    /// </summary>
    private static readonly Color Muted = Color.FromRgb(0xAA, 0xB6, 0xC3);
}
