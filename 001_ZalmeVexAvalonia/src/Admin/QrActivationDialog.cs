/*
 * Runs a QR-based activation inside a modal dialog. On attach, StartAsync requests a code, shows
 * it, then starts a background loop that polls the activation and posts each new view back to
 * Show. Show derives what is visible, the colours and the buttons from the view's phase. A
 * one-second timer refreshes the countdown from the activation's current state. Closing the dialog
 * disposes the timer, cancels the shared token and cancels the activation, which ends any pending
 * request or delay.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Printing;
using ZalmeVex.Stratus;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>Shows the activation QR code and code, and polls in the background while it is open.
/// The poll stops when the dialog closes. Once a licence arrives, <i>Готово</i> closes it with "ok".</summary>
public sealed class QrActivationDialog : Dialog<string>
{
    private readonly QrActivation _activation;
    private readonly PhonesQrView _qr = new() { Width = 320, Height = 320, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock _code = new()
    {
        FontSize = 30, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center,
        FontFamily = new FontFamily("Consolas, DejaVu Sans Mono, monospace"), Foreground = Ui.Ink,
    };
    private readonly TextBlock _countdown = new() { FontSize = 15, HorizontalAlignment = HorizontalAlignment.Center, Foreground = Ui.Muted };
    private readonly TextBlock _text = new()
    {
        FontSize = 16, Foreground = Ui.Ink, TextWrapping = TextWrapping.Wrap,
        TextAlignment = TextAlignment.Center, MinHeight = 48,
    };
    private readonly Tap _again;
    private readonly Tap _close;
    private readonly Tap _done;
    /// <summary>
    /// Handle for the one-second countdown timer; it is disposed when the dialog closes.
    /// </summary>
    private readonly IDisposable _clock;
    /// <summary>
    /// The one token shared by the start request, the poll delays and the poll requests, so a
    /// single Cancel on close stops them all.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// The URL currently encoded in _qr; it lets Show skip rebuilding the QR modules when a poll
    /// returns the same URL.
    /// </summary>
    private string _shownUrl = string.Empty;
    /// <summary>
    /// Set once a Done or Saved view arrives and never cleared; it decides the dialog's result.
    /// </summary>
    private bool _gotLicence;

    public QrActivationDialog(QrActivation activation)
        : base(460)
    {
        _activation = activation;
        _again = new Tap("Нов код", null, TapKind.Primary);
        _again.Height = 56;
        _again.IsVisible = false;
        // Restarting uses the same StartAsync path as the first start, so a fresh code is
        // requested and polling starts again.
        _again.Click += async (_, _) => await StartAsync();
        _close = new Tap("Затвори");
        _close.Height = 56;
        // The result is "ok" only if a licence has already arrived, otherwise null.
        _close.Click += (_, _) => Close(_gotLicence ? "ok" : null);
        _done = new Tap("Готово", null, TapKind.Primary);
        _done.Height = 56;
        _done.IsVisible = false;
        _done.Click += (_, _) => Close("ok");

        var stack = new StackPanel { Spacing = 10 };
        var caption = Caption("Активирај автоматски", 18);
        caption.HorizontalAlignment = HorizontalAlignment.Left;
        caption.TextAlignment = TextAlignment.Left;
        stack.Children.Add(caption);
        stack.Children.Add(_qr);
        stack.Children.Add(_code);
        stack.Children.Add(_countdown);
        stack.Children.Add(_text);
        stack.Children.Add(new StackPanel
        {
            Spacing = 8,
            Children = { _again, _done, _close },
        });
        Child = stack;

        // Returning true keeps the timer running; it stops only when _clock is disposed.
        _clock = DispatcherTimer.Run(() => { ShowCountdown(); return true; }, TimeSpan.FromSeconds(1));
        Closed += () =>
        {
            _clock.Dispose();
            _stop.Cancel();
            _activation.CancelAsync();
        };
        // Show the starting state right away; the request runs once the dialog is on screen.
        Show(QrActivationView.Starting);
        // The first request is made when the dialog is attached to the visual tree, not in the
        // constructor.
        AttachedToVisualTree += async (_, _) => await StartAsync();
    }

    private async Task StartAsync()
    {
        _again.IsVisible = false;
        Show(QrActivationView.Starting);
        // The shared token is passed so closing the dialog aborts an in-flight request; a
        // cancellation here ends the start quietly without showing anything.
        QrActivationView started;
        try
        {
            started = await _activation.StartAsync(DateTime.Now, _stop.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        Show(started);
        // The poll loop is not awaited, so StartAsync returns while polling keeps running.
        _ = PollLoopAsync();
    }

    private async Task PollLoopAsync()
    {
        try
        {
            // Polling stops once the activation reports it is no longer open or the dialog has
            // been closed.
            while (_activation.IsOpen && !_stop.IsCancellationRequested)
            {
                // The wait before each poll comes from the activation's NextPoll and is cut short
                // by cancellation.
                await Task.Delay(_activation.NextPoll, _stop.Token);
                var view = await _activation.PollAsync(DateTime.Now, _stop.Token);
                // Show updates controls, so it is posted to the UI thread.
                Dispatcher.UIThread.Post(() => Show(view));
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void Show(QrActivationView view)
    {
        bool waiting = view.Phase == QrActivationPhase.Showing;
        if (waiting && view.Url != _shownUrl)
        {
            _qr.Modules = QrCode.Modules(view.Url);
            _shownUrl = view.Url;
        }

        // The QR image, the code and the countdown appear only in the Showing phase.
        _qr.IsVisible = _code.IsVisible = _countdown.IsVisible = waiting;
        _code.Text = view.Code;
        _text.Text = view.Message;
        // Expired shows the message in red, Done or Saved in green, and every other phase in the
        // normal ink colour.
        _text.Foreground = view.Phase == QrActivationPhase.Expired ? Ui.Red
            : view.Phase is QrActivationPhase.Done or QrActivationPhase.Saved ? Ui.Green
            : Ui.Ink;
        _again.IsVisible = view.Phase == QrActivationPhase.Expired;
        // The switch to "Готово" happens only on Done or Saved; later views never reset it.
        if (view.Phase is QrActivationPhase.Done or QrActivationPhase.Saved)
        {
            _gotLicence = true;
            _done.IsVisible = true;
            _close.IsVisible = false;
        }

        ShowCountdown();
    }

    private void ShowCountdown()
    {
        // Outside Showing the countdown text is left unchanged, and it is hidden then anyway.
        if (_activation.Current.Phase == QrActivationPhase.Showing)
        {
            // The countdown reads the activation's current state at this moment, not the view last
            // passed to Show.
            _countdown.Text = _activation.Current.Countdown(DateTime.Now);
        }
    }
}
