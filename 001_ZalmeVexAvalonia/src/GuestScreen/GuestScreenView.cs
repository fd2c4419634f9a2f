using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Admin;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Printing;
using ZalmeVex.Till;
using static ZalmeVex.Avalonia.Controls.Ui;

namespace ZalmeVex.Avalonia.GuestScreen;

/// <summary>
/// The guest screen — a second monitor facing the guest side of the counter.
///
/// It holds no money rules: the bill arrives as a <see cref="GuestBill"/> with its amounts
/// already worked out, and this view only lays out each line's name, quantity, detail, total
/// and extra flag, plus the bill's total.
/// </summary>
public sealed class GuestScreenView : Control
{
    /// <summary>What the guest is being shown.</summary>
    private enum View { Idle, Bill, Thanks }

    private static readonly IBrush Dark = new SolidColorBrush(Color.FromRgb(31, 42, 54));
    private static readonly IBrush Darker = new SolidColorBrush(Color.FromRgb(22, 32, 42));
    private static readonly IBrush Muted = new SolidColorBrush(Color.FromRgb(170, 182, 195));
    private static readonly IBrush Orange = new SolidColorBrush(Color.FromRgb(255, 90, 0));
    private static readonly IBrush Soft = new SolidColorBrush(Color.FromArgb(220, 255, 255, 255));
    private static readonly IBrush Mark = new SolidColorBrush(Color.FromArgb(36, 255, 90, 0));
    private static readonly IBrush Gold = new SolidColorBrush(Color.FromRgb(255, 204, 128));
    private static readonly IPen Rule = new Pen(new SolidColorBrush(Color.FromRgb(44, 58, 73)), 1);
    private static readonly CultureInfo Mk = CultureInfo.GetCultureInfo("mk-MK");

    private readonly IServiceProvider? _services;
    private readonly DispatcherTimer _tick;

    private View _view = View.Idle;
    private GuestBill _bill = GuestBill.Empty;
    private Guid? _newest;
    private string _paidHow = string.Empty;
    private int? _paidNumber;
    private DateTime _thanksUntil;

    private string _title = string.Empty;
    private int _slideSeconds = 8;
    private int _thanksSeconds = 10;
    private bool _showHappyHour = true;
    private string? _wifi;
    private bool[,]? _qr;

    private readonly List<Bitmap> _slides = new();
    private int _slide;
    private DateTime _slideSince = DateTime.UtcNow;

    /// <summary>Midnight fireworks are switched off on the guest screen.</summary>
    private readonly AtomScene _atom = new() { MidnightFireworks = false };
    private long _last = Environment.TickCount64;

    public GuestScreenView(IServiceProvider? services = null)
    {
        _services = services;
        // About 25 frames a second at render priority; the timer only starts once the view is in
        // the visual tree.
        _tick = new DispatcherTimer(TimeSpan.FromMilliseconds(40), DispatcherPriority.Render,
            (_, _) => Step());
        // The clock is reset before the timer starts, so the first frame after attaching is not
        // measured from the time the view was away.
        AttachedToVisualTree += (_, _) => { _last = Environment.TickCount64; _tick.Start(); };
        // Stopping the timer and freeing the bitmaps on detach means a closed window leaves
        // nothing ticking or holding picture memory.
        DetachedFromVisualTree += (_, _) => { _tick.Stop(); DropPictures(); };
    }

    /// <summary>Pulled from settings; absent keys keep the fallbacks, so the screen always runs.</summary>
    public async Task LoadAsync()
    {
        var settings = _services?.GetService<ISettingsStore>();
        if (settings is not null)
        {
            var terminal = _services!.GetService<TerminalSettings>();
            var title = await settings.GetAsync("guest.title");
            // Title falls back from the setting to the terminal's POS name, then its plain name,
            // and finally to empty when no terminal is registered.
            _title = !string.IsNullOrEmpty(title) ? title
                   : terminal is null ? string.Empty
                   : !string.IsNullOrWhiteSpace(terminal.PosName) ? terminal.PosName : terminal.Name;
            var seconds = await settings.GetAsync("guest.slide_seconds");
            // Anything unparsable or under 3 falls back to the default, so a zero or negative
            // interval can never flip slides every frame.
            _slideSeconds = int.TryParse(seconds, out var s) && s >= 3 ? s : 8;
            seconds = await settings.GetAsync("guest.thanks_seconds");
            _thanksSeconds = int.TryParse(seconds, out var t) && t >= 3 ? t : 10;
            var happyHour = await settings.GetAsync("guest.happy_hour");
            // Only the exact text "0" turns the slide off; a missing key leaves it on.
            _showHappyHour = happyHour != "0";
            var review = await settings.GetAsync("prebill.review_url");
            _wifi = await settings.GetAsync("prebill.wifi_name");
            // A blank review URL means no QR code, and the thanks layout then moves its text
            // lower.
            _qr = string.IsNullOrWhiteSpace(review) ? null : QrCode.Modules(review);
        }
        await LoadPicturesAsync();
    }

    /// <summary>
    /// The promotion pictures shown while the screen is idle.
    /// </summary>
    public async Task LoadPicturesAsync()
    {
        // Old bitmaps are freed before a reload, so calling this again replaces the set rather
        // than adding to it.
        DropPictures();
        var store = _services?.GetService<IGuestPromotionStore>();
        if (store is null)
        {
            return;
        }
        foreach (var promotion in await store.GetAllAsync())
        {
            try
            {
                using var image = new MemoryStream(promotion.Image);
                // The stream is disposed once the Bitmap is built, so the Bitmap must not need it
                // after construction.
                _slides.Add(new Bitmap(image));
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
                                       or IOException or NotSupportedException)
            {
                // One bad file must not empty the carousel.
            }
        }
        InvalidateVisual();
    }

    private void DropPictures()
    {
        foreach (var picture in _slides)
        {
            picture.Dispose();
        }
        _slides.Clear();
    }

    /// <summary>
    /// Shows the bill — or empties the screen when it is no order at all (a line is rung off,
    /// the order is cancelled): the THANKS stage only follows a PAID, so without this the
    /// screen was left holding the last guest's bill until somebody touched it.
    /// </summary>
    public void ShowBill(GuestBill bill)
    {
        // A null bill means there is no order. Only the Bill view goes back to idle, so a Thanks
        // screen already showing runs its full time.
        if (bill is null)
        {
            if (_view == View.Bill)
            {
                _view = View.Idle;
                // Restarting the slide timer gives the first picture its full turn instead of
                // whatever was left from before the bill.
                _slideSince = DateTime.UtcNow;
                InvalidateVisual();
            }
            return;
        }
        // Which line the order gained: the highlighted band is how the eye finds it in the list.
        // A changed quantity counts too.
        var before = _bill.Lines.ToDictionary(l => l.Id, l => l.Quantity);
        // The last line that is new, or whose quantity changed, is the one marked. Removing a line
        // finds none, so the previous mark stays.
        var added = bill.Lines.LastOrDefault(l => !before.TryGetValue(l.Id, out var was) || was != l.Quantity);
        // With no such line the mark stays where it was rather than clearing; an Id that has left
        // the bill simply matches no row.
        _newest = added?.Id ?? _newest;
        _bill = bill;
        _view = View.Bill;
        InvalidateVisual();
    }

    public void Paid(GuestBill bill, string how, int? number)
    {
        _bill = bill;
        _paidHow = how;
        _paidNumber = number;
        _view = View.Thanks;
        _thanksUntil = DateTime.UtcNow.AddSeconds(_thanksSeconds);
        InvalidateVisual();
    }

    // ------------------------------------------------------------------ the loop

    private void Step()
    {
        var now = Environment.TickCount64;
        // The gap is capped at 0.1 s, so after a stall or a long detach the Atom moves one short
        // step instead of jumping ahead.
        var seconds = Math.Min(0.1, (now - _last) / 1000.0);
        _last = now;

        // Thanks ends on the wall clock set in Paid. The bill is then cleared, so the next order's
        // new-line check compares against an empty bill.
        if (_view == View.Thanks && DateTime.UtcNow >= _thanksUntil)
        {
            _view = View.Idle;
            _bill = GuestBill.Empty;
            _slideSince = DateTime.UtcNow;
            InvalidateVisual();
            return;
        }
        // Bill and Thanks stay still until something calls in, so no redraw is needed here.
        if (_view != View.Idle)
        {
            return;
        }
        var slides = Slides();
        if (slides > 0)
        {
            if ((DateTime.UtcNow - _slideSince).TotalSeconds >= _slideSeconds)
            {
                // Modulo the current count, because the happy-hour slide can come and go between
                // ticks and change the count under the index.
                _slide = (_slide + 1) % slides;
                _slideSince = DateTime.UtcNow;
                InvalidateVisual();
            }
        }
        else
        {
            // With no slides the Atom animates every tick and the whole surface is redrawn.
            var (sky, hill) = AtomLayout();
            _atom.Advance(seconds, sky, hill, FestiveNow());
            InvalidateVisual();
        }
    }

    /// <summary>
    /// The wall clock the Atom paints from — the trusted time when the host wired one, the
    /// machine's own otherwise.
    /// </summary>
    private DateTime FestiveNow() =>
        Holidays.Now(_services?.GetService<TrustedClock>()?.Now ?? DateTime.Now);

    /// <summary>
    /// The Atom's own stage — the sky over the whole surface and the hill below it.
    /// </summary>
    private (Rect Sky, Rect Hill) AtomLayout() =>
        (new Rect(0, 0, W, H), new Rect(0, H / 2, 0, 0));

    /// <summary>The slides in rotation: every picture, plus the running happy-hour one. Zero is the Atom's turn.</summary>
    private int Slides() => _slides.Count + (HappyHourNow() is null ? 0 : 1);

    /// <summary>
    /// The happy-hour rule carrying the biggest live discount, or <c>null</c> when it is switched
    /// off or no happy-hour engine is registered.
    /// </summary>
    private PriceRule? HappyHourNow()
    {
        // Looked up on every tick and every frame, so a schedule change shows with no reload.
        if (!_showHappyHour || _services?.GetService<HappyHour>() is not { } happyHour)
        {
            return null;
        }
        // Percent is read without a null check, so every rule that is on now must carry a percent.
        // Ties keep whichever comes first.
        return happyHour.Rules.Where(happyHour.IsOnNow)
                              .OrderByDescending(r => r.Percent!.Value)
                              .FirstOrDefault();
    }

    // ------------------------------------------------------------------ layout

    private double H => Bounds.Height;
    private double W => Bounds.Width;

    /// <summary>
    /// Text never goes below 8 units, even on a very short window.
    /// </summary>
    private double Size(double share) => Math.Max(8, H * share);

    private static FormattedText Text(string text, double size, IBrush brush,
        FontWeight weight = FontWeight.Normal) => Formatted(text, size, brush, weight);

    private static void Centred(DrawingContext g, FormattedText text, double x, double width, double y) =>
        g.DrawText(text, new Point(x + (width - text.Width) / 2, y));

    private static string Money(decimal amount) => MoneyText.Format(amount);

    /// <summary>
    /// Whole quantities show with no decimals; fractions use the Macedonian decimal comma with up
    /// to three places, e.g. 1,5 ×.
    /// </summary>
    private static string Quantity(decimal quantity) =>
        quantity == Math.Floor(quantity) ? $"{quantity:0} ×" : $"{quantity.ToString("0.###", Mk)} ×";

    // ------------------------------------------------------------------ drawing

    public override void Render(DrawingContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        switch (_view)
        {
            case View.Bill: DrawBill(context, new Rect(0, 0, W, H), wide: true); break;
            case View.Thanks: DrawThanks(context); break;
            default: DrawIdle(context); break;
        }
    }

    /// <summary>The ordered lines — the orange band on <see cref="_newest"/> marks what the order gained.</summary>
    private void DrawBill(DrawingContext g, Rect box, bool wide)
    {
        g.FillRectangle(Dark, box);
        var headH = H * (wide ? 0.10 : 0.08);
        g.FillRectangle(Darker, new Rect(box.X, box.Y, box.Width, headH));
        var pad = H * 0.035;
        var logo = headH * 0.62;
        var logoBox = new Rect(box.X + pad, box.Y + (headH - logo) / 2, logo, logo);
        g.DrawRectangle(Orange, null, logoBox, logo * 0.12, logo * 0.12);
        var mark = Text("O", logo * 0.66, Brushes.White, FontWeight.Bold);
        g.DrawText(mark, new Point(logoBox.X + (logo - mark.Width) / 2,
            logoBox.Y + (logo - mark.Height) / 2));
        var name = Text(_title, Size(wide ? 0.034 : 0.03), Brushes.White, FontWeight.Bold);
        // Width left for the title after the logo and padding; at least 1 so a narrow box never
        // gets a zero or negative width.
        name.MaxTextWidth = Math.Max(1, box.Width - pad * 2.5 - logo);
        name.MaxLineCount = 1;
        name.Trimming = TextTrimming.CharacterEllipsis;
        g.DrawText(name, new Point(box.X + pad * 1.5 + logo, box.Y + (headH - name.Height) / 2));

        var footH = H * (wide ? 0.19 : 0.15);
        var listTop = box.Y + headH + pad * 0.4;
        var listBottom = box.Bottom - footH;
        var row = H * (wide ? 0.072 : 0.06);
        double RowOf(GuestLine line) => line.Detail is null ? row : row * 1.45;
        var shown = new List<GuestLine>();
        var room = listBottom - listTop;
        // Walks from the newest line back and keeps what fits. The newest lines stay visible, and
        // the first one is always kept even if it overflows.
        foreach (var line in ((IEnumerable<GuestLine>)_bill.Lines).Reverse())
        {
            room -= RowOf(line);
            if (room < 0 && shown.Count > 0)
            {
                break;
            }
            shown.Insert(0, line);
        }
        var font = Size(wide ? 0.036 : 0.03);
        var detailFont = Size(wide ? 0.022 : 0.019);
        var y = listTop;
        using (g.PushClip(new Rect(box.X, listTop, box.Width, Math.Max(0, listBottom - listTop))))
        {
            foreach (var line in shown)
            {
                var rowH = RowOf(line);
                // The band is drawn only on the full-width bill, not in the narrow copy beside the
                // thanks panel.
                if (line.Id == _newest && wide)
                {
                    g.FillRectangle(Mark, new Rect(box.X, y, box.Width, rowH));
                    g.FillRectangle(Orange, new Rect(box.X, y, H * 0.007, rowH));
                }
                var indent = line.IsExtra ? pad * 1.2 : 0;
                var rowTop = y + row * 0.2;
                var total = Text(Money(line.Total), font, Brushes.White);
                var start = box.X + pad + H * 0.085 + indent;
                if (!line.IsExtra)
                {
                    g.DrawText(Text(Quantity(line.Quantity), font, Muted), new Point(box.X + pad, rowTop));
                }
                var label = Text((line.IsExtra ? "+ " : string.Empty) + line.Name,
                    font, Brushes.White);
                // The name is trimmed so it ends one padding before the right-aligned total and
                // never runs under it.
                label.MaxTextWidth = Math.Max(1, box.Right - pad - total.Width - pad - start);
                label.MaxLineCount = 1;
                label.Trimming = TextTrimming.CharacterEllipsis;
                g.DrawText(label, new Point(start, rowTop));
                if (line.Detail is not null)
                {
                    g.DrawText(Text(line.Detail, detailFont, Muted),
                        new Point(start, rowTop + label.Height * 1.05));
                }
                g.DrawText(total, new Point(box.Right - pad - total.Width, rowTop));
                g.DrawLine(Rule, new Point(box.X + pad, y + rowH), new Point(box.Right - pad, y + rowH));
                y += rowH;
            }
        }

        // The orange totals bar — the number the whole screen exists to show.  The item count
        // leaves out the extra lines.
        g.FillRectangle(Orange, new Rect(box.X, listBottom, box.Width, footH));
        g.DrawText(Text("Вкупно", Size(wide ? 0.04 : 0.032), Brushes.White, FontWeight.Bold),
            new Point(box.X + pad, listBottom + footH * 0.18));
        // Only non-extra lines count toward the number of items.
        var items = _bill.Lines.Count(l => !l.IsExtra);
        g.DrawText(Text($"{items} {(items == 1 ? "ставка" : "ставки")} · ДДВ вклучен",
            Size(wide ? 0.022 : 0.019), Soft), new Point(box.X + pad, listBottom + footH * 0.56));
        var due = Text(Money(_bill.Total), Size(wide ? 0.095 : 0.07), Brushes.White, FontWeight.Bold);
        g.DrawText(due, new Point(box.Right - pad - due.Width, listBottom + (footH - due.Height) / 2));
    }

    private void DrawThanks(DrawingContext g)
    {
        // Thanks reuses the bill drawing on the left 46% and fills the rest.
        var w = W * 0.46;
        DrawBill(g, new Rect(0, 0, w, H), wide: false);
        var right = new Rect(w, 0, W - w, H);
        g.FillRectangle(Darker, right);
        var cx = right.X;
        var cw = right.Width;
        var line = Text("Ви благодариме!", Size(0.085), Brushes.White, FontWeight.Bold);
        var y = H * (_qr is null ? 0.32 : 0.14);
        Centred(g, line, cx, cw, y);
        y += line.Height * 1.15;
        var paid = Text("Платено " + Money(_bill.Total)
            + (_paidHow.Length > 0 ? " · " + _paidHow : string.Empty)
            + (_paidNumber is { } number ? $" · сметка бр. {number}" : string.Empty),
            Size(0.03), Muted);
        paid.MaxTextWidth = cw - 20;
        paid.TextAlignment = TextAlignment.Center;
        g.DrawText(paid, new Point(cx + 10, y));
        y += paid.Height * 1.8;
        if (_qr is not null)
        {
            var code = H * 0.34;
            var box = new Rect(cx + (cw - code) / 2, y, code, code);
            // A white border of 6% around the code gives scanners a light margin.
            g.FillRectangle(Brushes.White, box.Inflate(code * 0.06));
            PhonesQrView.Draw(g, _qr, box);
            y += code + H * 0.05;
            Centred(g, Text("Оценете не — скенирајте.", Size(0.032), Brushes.White, FontWeight.Bold),
                cx, cw, y);
        }
        if (!string.IsNullOrWhiteSpace(_wifi))
        {
            var wifi = Text("Wi-Fi: " + _wifi, Size(0.024), Muted);
            Centred(g, wifi, cx, cw, H - wifi.Height * 2.2);
        }
    }

    /// <summary>
    /// What a guest is not looking at: the pictures in order, then one slide for the happy
    /// hour when it is on; with none of those, the Atom, and nothing else.
    /// </summary>
    private void DrawIdle(DrawingContext g)
    {
        var happyHour = HappyHourNow();
        // Counted the same way as Slides(), with the rule fetched once, so the index and the rule
        // drawn agree within a frame.
        var slides = _slides.Count + (happyHour is null ? 0 : 1);
        if (slides > 0)
        {
            // _slide can point past a list that has shrunk, so it is wrapped again here.
            var slide = _slide % slides;
            if (slide < _slides.Count)
            {
                DrawCover(g, _slides[slide]);
            }
            else
            {
                DrawHappyHour(g, happyHour!);
            }
            return;
        }
        DrawAtom(g);
    }

    /// <summary>A picture blown up to fill the screen — cropped to the screen's shape, never stretched.</summary>
    private void DrawCover(DrawingContext g, Bitmap picture)
    {
        g.FillRectangle(Brushes.Black, new Rect(0, 0, W, H));
        var source = picture.Size;
        if (source.Width <= 0 || source.Height <= 0 || W <= 0 || H <= 0)
        {
            return;
        }
        // The larger scale fills both sides. Example: a 1000×500 picture on a 1920×1080 screen
        // gives a scale of 2.16, and the source cut is about 889×500, centred.
        var scale = Math.Max(W / source.Width, H / source.Height);
        var cut = new Rect((source.Width - W / scale) / 2, (source.Height - H / scale) / 2,
            W / scale, H / scale);
        g.DrawImage(picture, cut, new Rect(0, 0, W, H));
    }

    /// <summary>The happy-hour slide: a slant of two browns, the end time, the rule's name and its discount.</summary>
    private void DrawHappyHour(DrawingContext g, PriceRule rule)
    {
        // A light-to-dark slant (0.6109 rad), two browns only.
        const double angle = 0.6108652381980153;
        g.FillRectangle(new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(Math.Cos(angle), Math.Sin(angle), RelativeUnit.Relative),
            GradientStops = new GradientStops
            {
                new GradientStop(Color.FromRgb(62, 39, 35), 0),
                new GradientStop(Color.FromRgb(161, 136, 127), 1),
            },
        }, new Rect(0, 0, W, H));
        var left = W * 0.07;
        g.DrawText(Text($"ДО {rule.To:HH\\:mm} Ч", Size(0.03), Gold, FontWeight.Bold),
            new Point(left, H * 0.2));
        g.DrawText(Text("Среќен час", Size(0.12), Brushes.White, FontWeight.Bold), new Point(left, H * 0.26));
        g.DrawText(Text(rule.Name, Size(0.055), Brushes.White), new Point(left, H * 0.45));
        g.DrawText(Text($"−{rule.Percent!.Value:0.##} %", Size(0.1), Gold, FontWeight.Bold),
            new Point(left, H * 0.55));
    }

    /// <summary>The Atom at rest, shown only when there is no bill and no slide.</summary>
    private void DrawAtom(DrawingContext g)
    {
        var (sky, hill) = AtomLayout();
        g.FillRectangle(Dark, sky);
        _atom.Draw(g, sky, hill, FestiveNow(), true);
    }
}
