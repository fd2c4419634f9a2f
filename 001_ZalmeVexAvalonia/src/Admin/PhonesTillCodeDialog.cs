/*
 * Shows the six-digit code and the address another till uses to pair with this one, and closes
 * with "paired" once a till not seen before appears among the devices. The public constructor asks
 * PhonesAdmin for a Till code, and the chained constructor turns the code's link into the address
 * line; ForPictures takes a fixed code and address instead. When attached, the dialog records the
 * tills already paired. The two-second timer compares the device list against that set and does
 * nothing until it is filled.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>
/// „Додај каса“: the six digits a second till types, with this till's address, valid for
/// <see cref="PhonePairing.CodeLifetime"/>. The dialog closes with "paired" once the new till has
/// paired with the code.
/// </summary>
public sealed class PhonesTillCodeDialog : Dialog<string>
{
    private readonly PhonesAdmin _admin;
    /// <summary>
    /// Taken in local time when the dialog is created, and used only for the countdown text.
    /// </summary>
    private readonly DateTime _until = DateTime.Now + PhonePairing.CodeLifetime;
    private readonly TextBlock _left = new() { FontSize = 15, Foreground = Ui.Muted, HorizontalAlignment = HorizontalAlignment.Center };
    /// <summary>
    /// Ids of the tills that were already paired when the dialog was shown.
    /// </summary>
    private readonly HashSet<Guid> _tills = [];
    /// <summary>
    /// _checking skips overlapping ticks; _noted stays false until _tills is filled, so an existing
    /// till cannot be taken for the new one.
    /// </summary>
    private bool _checking, _noted;

    public PhonesTillCodeDialog(PhonesAdmin admin, UserInfo user) : this(admin, admin.NewCode(user, DeviceKind.Till))
    {
    }

    /// <summary>
    /// GetLeftPart(UriPartial.Authority) keeps only the scheme, host and port of the link and drops
    /// its path and query; a null code gives a null address.
    /// </summary>
    private PhonesTillCodeDialog(PhonesAdmin admin, (string Code, string Link)? code)
        : this(admin, code?.Code, code is { } shown ? "Адреса на оваа каса: " + new Uri(shown.Link).GetLeftPart(UriPartial.Authority) : null)
    {
    }

    private PhonesTillCodeDialog(PhonesAdmin admin, string? code, string? address) : base(560)
    {
        _admin = admin;
        var close = new Tap("Затвори", "Esc", TapKind.Ghost) { Height = 56 };
        close.Click += (_, _) => Close(null!);
        var stack = new StackPanel { Spacing = 12 };
        stack.Children.Add(Caption("Додај каса", 20));
        // Without a code, only a message and the close button are shown, and no timer or attach
        // handler is set up.
        if (code is null)
        {
            stack.Children.Add(Caption("Серверот за телефони и каси не работи на оваа каса, па друга каса не може да се поврзе.", 15));
            stack.Children.Add(close);
            Child = stack;
            return;
        }

        stack.Children.Add(new SelectableTextBlock
        {
            Text = code, FontSize = 56, FontWeight = FontWeight.Bold, Foreground = Ui.Ink, HorizontalAlignment = HorizontalAlignment.Center,
            FontFamily = new FontFamily("Consolas, DejaVu Sans Mono, monospace"),
        });
        stack.Children.Add(Caption(address ?? string.Empty, 16));
        stack.Children.Add(_left);
        stack.Children.Add(Caption("На новата каса, при поставувањето изберете „Дополнителна каса“ и внесете ја адресата и кодот. " +
            "Новата каса ги зема артиклите, масите и корисниците од оваа.", 15));
        stack.Children.Add(close);
        Child = stack;

        ShowLeft();
        IDisposable timer = DispatcherTimer.Run(() => { _ = CheckAsync(); return true; }, TimeSpan.FromSeconds(2));
        // Disposing on close stops the two-second checks once the dialog is gone.
        Closed += timer.Dispose;
        // The tills already paired are noted first, so only a new one closes the dialog.
        AttachedToVisualTree += async (_, _) =>
        {
            // Filled only once, when the dialog is attached; a till paired before this finishes
            // counts as already known.
            _tills.UnionWith((await _admin.DevicesAsync()).Where(d => d.IsTill).Select(d => d.Id));
            _noted = true;
        };
    }

    /// <summary>The dialog as the pictures show it: a fixed code and address, so every run draws the same.</summary>
    public static PhonesTillCodeDialog ForPictures(PhonesAdmin admin, UserInfo user, string code, string address) => new(admin, code, address);

    private async Task CheckAsync()
    {
        // Until the known tills are noted, every till would look new, so ticks wait.
        if (_checking || !_noted) return;
        _checking = true;
        try
        {
            // Example: _tills holds A and B; a listing with A, B and C closes the dialog, while A
            // and B alone only refresh the countdown.
            if ((await _admin.DevicesAsync()).Any(d => d.IsTill && !_tills.Contains(d.Id)))
            {
                Close("paired");
                return;
            }
            ShowLeft();
        }
        finally { _checking = false; }
    }

    private void ShowLeft()
    {
        TimeSpan left = _until - DateTime.Now;
        // Example: 90 seconds left shows as 1:30; past the end, the text asks to reopen the dialog
        // for a new code.
        _left.Text = left > TimeSpan.Zero ? $"Кодот важи уште {(int)left.TotalMinutes}:{left.Seconds:00}" : "Кодот истече. Затворете и отворете пак за нов код.";
    }
}
