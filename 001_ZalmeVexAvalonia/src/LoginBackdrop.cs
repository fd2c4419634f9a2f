using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia;

/// <summary>
/// What lies behind the login card: the shop's own picture when one is set, otherwise the
/// painting with the Atom; on an occasion its decor, moving while <see cref="Animated"/> is on.
/// </summary>
public sealed class LoginBackdrop : Control
{
    private readonly AtomScene _scene = new();
    private readonly DispatcherTimer _tick;
    private long _last = Environment.TickCount64;
    private Rect _card;
    private bool _animated;
    private Bitmap? _shopPicture;

    public LoginBackdrop()
    {
        IsHitTestVisible = false;
        // About 25 frames a second, only while animated and shown.
        _tick = new DispatcherTimer(TimeSpan.FromMilliseconds(40), DispatcherPriority.Render, (_, _) => Step());
        AttachedToVisualTree += (_, _) => { if (_animated) _tick.Start(); };
        DetachedFromVisualTree += (_, _) => _tick.Stop();
    }

    /// <summary>Where the login card sits, in this control's coordinates.</summary>
    public Rect Card
    {
        get => _card;
        set { if (_card == value) return; _card = value; InvalidateVisual(); }
    }

    /// <summary>Whether the occasion's bits move; off they stand still.</summary>
    public bool Animated
    {
        get => _animated;
        set
        {
            _animated = value;
            if (value && VisualRoot is not null) _tick.Start(); else _tick.Stop();
        }
    }

    /// <summary>The shop's own picture, filling the back instead of the painting; null for none.</summary>
    public Bitmap? ShopPicture
    {
        get => _shopPicture;
        set { _shopPicture = value; InvalidateVisual(); }
    }

    private static DateTime Now => Holidays.Now(DateTime.Now);

    private void Step()
    {
        var now = Environment.TickCount64;
        var seconds = Math.Min(0.1, (now - _last) / 1000.0);
        _last = now;
        _scene.Advance(seconds, new Rect(Bounds.Size), _card, Now);
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        var area = new Rect(Bounds.Size);
        if (_shopPicture is { } picture)
        {
            // The picture covers the whole back, cut to the window's proportions.
            var size = picture.Size;
            var scale = Math.Max(area.Width / size.Width, area.Height / size.Height);
            var shown = new Size(area.Width / scale, area.Height / scale);
            var source = new Rect(new Point((size.Width - shown.Width) / 2, (size.Height - shown.Height) / 2), shown);
            context.DrawImage(picture, source, area);
            _scene.Draw(context, area, _card, Now, false);
            return;
        }
        _scene.Draw(context, area, _card, Now, true);
    }
}
