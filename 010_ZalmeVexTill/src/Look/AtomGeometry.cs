using System.Drawing;

namespace ZalmeVex.Till;

/// <summary>
/// Where the atom of the log-in screen stands: in the room left of the log-in card, measured
/// against a frame 700 high with 467 beside the card.
/// </summary>
public static class AtomGeometry
{
    /// <summary>The atom's centre and scale for this window and card, or null when the window is
    /// not laid out yet or the room beside the card is too small to draw in.</summary>
    public static (PointF Centre, float Scale)? Layout(RectangleF area, RectangleF card)
    {
        if (area.Width <= 0 || area.Height <= 0) return null;
        var height = area.Height / 700f;
        // The room beside the card sets the scale when it is the smaller, the same cut-off the
        // symbol and its lights use.
        var scale = Math.Min(height, Math.Max(0f, card.Left - area.X) / 467f);
        if (scale < 0.05f) return null;
        return (new PointF(area.X + 233.5f * scale, area.Y + 350f * height), scale);
    }
}
