using Avalonia;
using Avalonia.Media;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia;

/// <summary>
/// The Atom's stage as the login and the guest screen paint it: the painting with its lights
/// around the box (<c>hill</c>) on the <c>sky</c>, and, on an occasion, the occasion's decor behind
/// and what falls past in front, moved on by <see cref="Advance"/>.
/// </summary>
public sealed class AtomScene
{
    private HolidayMotion? _motion;
    private HolidayLook _look = HolidayLook.None;
    private Rect _sky;

    /// <summary>Whether the New Year's fireworks go off; off leaves the snow and the decor.</summary>
    public bool MidnightFireworks { get; set; } = true;

    /// <summary>Moves the occasion's bits on by <paramref name="seconds"/>; on a plain day there is nothing to move.</summary>
    public void Advance(double seconds, Rect sky, Rect hill, DateTime now)
    {
        Motion(sky, hill, now)?.Advance(seconds);
    }

    /// <summary>
    /// Paints the stage; <paramref name="painting"/> paints the background and its lights first,
    /// false lays the occasion over what is already there.
    /// </summary>
    public void Draw(DrawingContext g, Rect sky, Rect hill, DateTime now, bool painting)
    {
        ArgumentNullException.ThrowIfNull(g);
        if (painting)
            LoginAtom.DrawBackground(g, sky, hill);
        if (Motion(sky, hill, now) is { } motion)
        {
            HolidayArt.DrawBack(g, motion);
            HolidayArt.DrawFront(g, motion);
        }
    }

    /// <summary>The occasion's motion for this stage, made again when the day's look or the stage changes.</summary>
    private HolidayMotion? Motion(Rect sky, Rect hill, DateTime now)
    {
        var look = Holidays.At(now);
        if (Holidays.ThemeOf(look) is not { } theme || sky.Width <= 0 || sky.Height <= 0)
        {
            _motion = null;
            return null;
        }
        if (_motion is null || look != _look || sky != _sky)
        {
            // Without fireworks New Year's Eve keeps its decor and snow, dressed as a plain theme.
            var dressed = !MidnightFireworks && theme.Occasion == Occasion.NewYear ? theme with { Occasion = Occasion.None } : theme;
            _motion = new HolidayMotion(dressed, R(sky), R(hill), sky.Height / 700.0, now.Year);
            _look = look;
            _sky = sky;
        }
        return _motion;
    }

    private static System.Drawing.RectangleF R(Rect r) => new((float)r.X, (float)r.Y, (float)r.Width, (float)r.Height);
}
