/*
 * Pairs a kitchen screen with one station by showing a code and then watching the phone store. At
 * construction it asks a PhonesAdmin for a Screen code; without one, the dialog shows only a
 * message and a close button. Otherwise a timer checks every two seconds for a screen paired since
 * the dialog opened. That screen is given the station and the dialog closes with "paired", while
 * the state line counts down the code's lifetime. The timer is disposed when the dialog closes.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;
using ZalmeVex.Printing;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>
/// Pairs a kitchen screen (a tablet or a monitor's browser) with one station: the screen opens the
/// QR's link on this till's network address, and as soon as the till has the new screen it is given
/// the station and the dialog closes with "paired".
/// </summary>
public sealed class PhonesPairScreenDialog : Dialog<string>
{
    private readonly IPhoneStore _store;
    private readonly KitchenStation _station;
    private readonly IClock _clock;
    /// <summary>
    /// Lower bound on pairing time: only screens paired at or after this moment count as the new
    /// one.
    /// </summary>
    private readonly DateTime _since;
    private readonly DateTime _until;
    private readonly IDisposable? _poll;
    private readonly TextBlock _state = new() { FontSize = 15, Foreground = Ui.Muted, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
    private bool _checking;

    public PhonesPairScreenDialog(IServiceProvider services, long userId, KitchenStation station) : base(520)
    {
        _store = services.GetRequiredService<IPhoneStore>();
        _station = station;
        _clock = services.GetRequiredService<IClock>();
        _since = _clock.Now;
        // End of the countdown shown on the state line, one code lifetime after the dialog opened.
        _until = _since + PhonePairing.CodeLifetime;
        var admin = new PhonesAdmin(services.GetRequiredService<PhoneService>(), services.GetRequiredService<PhonePairing>(),
            _store, services.GetRequiredService<ISettingsStore>(), services.GetRequiredService<ITillDialogs>());
        (string Code, string Link)? code = admin.NewCode(new UserInfo(userId, string.Empty, string.Empty, false, false), DeviceKind.Screen);

        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(Caption("Поврзи екран за „" + station.Name + "“", 18));
        var close = new Tap("Затвори", "Enter", TapKind.Ghost) { Height = 56 };
        close.Click += (_, _) => Close(null!);
        // Construction ends here when there is no code, so no timer starts and _poll stays null.
        if (code is not { Link: var link })
        {
            stack.Children.Add(Caption("Серверот за телефони и екрани не работи на оваа каса.", 15));
            stack.Children.Add(close);
            Child = stack;
            return;
        }

        stack.Children.Add(new PhonesQrView { Modules = QrCode.Modules(link), Width = 300, Height = 300, HorizontalAlignment = HorizontalAlignment.Center });
        stack.Children.Add(new SelectableTextBlock { Text = link, FontSize = 14, Foreground = Ui.Ink, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });
        stack.Children.Add(Caption("Отворете го линкот на екранот (скенирајте го кодот или внесете ја адресата во прелистувачот).", 15));
        stack.Children.Add(_state);
        stack.Children.Add(close);
        Child = stack;

        // Each tick starts CheckAsync without awaiting it; returning true keeps the timer running
        // until it is disposed.
        _poll = DispatcherTimer.Run(() => { _ = CheckAsync(); return true; }, TimeSpan.FromSeconds(2));
        // Disposing here stops the polling of the store once the dialog is gone.
        Closed += () => _poll?.Dispose();
        // Fills the countdown at once instead of after the first two-second tick.
        ShowLeft();
    }

    /// <summary>Enter closes as Затвори does.</summary>
    public override bool OnKey(Key key, KeyModifiers modifiers = KeyModifiers.None)
    {
        if (key != Key.Enter) return base.OnKey(key, modifiers);
        Close(null!);
        return true;
    }

    /// <summary>The first screen paired after the code was shown gets this station, and the dialog closes with "paired".</summary>
    private async Task CheckAsync()
    {
        // A tick that arrives while an earlier check is still waiting on the store is skipped, so
        // two checks never assign the station at the same time.
        if (_checking) return;
        _checking = true;
        try
        {
            IReadOnlyList<PhoneDevice> devices = await _store.GetAllAsync();
            // Example: a screen paired five seconds after the dialog opened matches, and one
            // paired a minute before it does not; revoked screens are ignored.
            if (devices.FirstOrDefault(d => d.IsScreen && !d.IsRevoked && d.PairedAt >= _since) is { } screen)
            {
                // The screen's station list is set to this one station.
                await _store.SetStationsAsync(screen.Id, [_station.Id]);
                Close("paired");
                return;
            }
            ShowLeft();
        }
        finally { _checking = false; }
    }

    private void ShowLeft()
    {
        // Example: 4 minutes 7 seconds left shows as 4:07. At or past the end, the text asks for a
        // new code, but the dialog stays open and keeps polling.
        TimeSpan left = _until - _clock.Now;
        _state.Text = left > TimeSpan.Zero
            ? $"Кодот важи уште {(int)left.TotalMinutes}:{left.Seconds:00}"
            : "Кодот истече. Затворете и побарајте нов.";
    }
}
