using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Data;
using ZalmeVex.Till;
using ZalmeVex.Web.Till;
using Serilog;

namespace ZalmeVex.Avalonia.Screens;

/// <summary>What a till client shows while its main till is unreachable. It
/// holds before any form — not even login — so a cashier can never sell on a
/// book the main till never sees. The window fills the whole screen without
/// decorations, and closing it ends the wait, so the host can stop without the
/// till ever reaching its forms.</summary>
public sealed class WaitForMasterScreen : Grid
{
    private readonly ClientConfig _client;
    private readonly TextBlock _why;
    private readonly Tap _retry;
    private readonly TaskCompletionSource<bool> _done = new();
    private IDisposable? _timer;
    private bool _checking;

    /// <summary>Shows once, before the till knows the main till, and completes
    /// when it has answered — true — or when the wait is abandoned — false.</summary>
    public static async Task<bool> EnsureReachableAsync(ClientConfig client)
    {
        var screen = new WaitForMasterScreen(client);
        var window = new Window
        {
            Title = "galreRo",
            Content = screen,
            WindowState = WindowState.FullScreen,
            WindowDecorations = WindowDecorations.None,
            Background = Ui.White,
        };
        // Closing the window by any means resolves the wait as false, and TrySetResult makes it
        // harmless after a true result.
        window.Closed += (_, _) => screen.Finish(reached: false);
        window.Show();
        // Completes through Finish only, after a successful check, Exit, or the window closing.
        var reached = await screen.Result;
        // Closing an already closed window comes after the result, so the Closed handler's
        // TrySetResult has no effect then.
        window.Close();
        return reached;
    }

    public WaitForMasterScreen(ClientConfig client)
    {
        _client = client;
        _why = new TextBlock
        {
            Text = MasterWait.Waiting(client),
            FontSize = 15,
            Foreground = Ui.Muted,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        _retry = new Tap("Провери повторно", null, TapKind.Primary) { Width = 220, Height = 54 };
        _retry.Click += OnRetryClick;

        var exit = new Tap("Излез", null, TapKind.Danger) { Width = 160, Height = 54 };
        exit.Click += OnExitClick;

        Background = Ui.White;
        Children.Add(new StackPanel
        {
            Width = 640,
            Spacing = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock
                {
                    Text = "Се чека главната каса…",
                    FontSize = 26,
                    FontWeight = FontWeight.Bold,
                    Foreground = Ui.Ink,
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
                new TextBlock
                {
                    Text = "Оваа каса ги чува сметките на главната каса. Ништо не е изгубено — продолжува кога ќе се врати врската.",
                    FontSize = 15,
                    Foreground = Ui.Muted,
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
                _why,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 12,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 8, 0, 0),
                    Children =
                    {
                        _retry,
                        exit,
                    },
                },
            },
        });

        AttachedToVisualTree += OnAttached;
        DetachedFromVisualTree += OnDetached;
    }

    public Task<bool> Result => _done.Task;

    private async void OnRetryClick(object? _, EventArgs __)
    {
        await CheckAsync();
    }

    private void OnExitClick(object? _, EventArgs __) => Finish(reached: false);

    /// <summary>Polls on the till's own dispatcher — nothing to post back to
    /// across threads — while the answer is "not yet", so a recovered main
    /// till gets the till back without the cashier asking.</summary>
    private async void OnAttached(object? _, VisualTreeAttachmentEventArgs __)
    {
        // Each tick starts a check without awaiting it; _checking in CheckAsync drops a tick that
        // lands while a check is still running.
        _timer = DispatcherTimer.Run(() => { _ = CheckAsync(); return true; }, MasterWait.Every);
        // Checks at once, without waiting a full interval.
        await CheckAsync();
    }

    private void OnDetached(object? _, VisualTreeAttachmentEventArgs __) => _timer?.Dispose();

    private async Task CheckAsync()
    {
        // Ignores overlapping calls from the timer and Retry, and any call after the result is
        // set.
        if (_checking || _done.Task.IsCompleted) return;
        _checking = true;
        try
        {
            // The callback rewrites the reason line while the attempt runs, so a failed try leaves
            // its own explanation on screen.
            var answer = await MasterWait.TryAsync(_client, why => _why.Text = why);
            if (answer is null) return;   // not there — keep waiting, the text says why

            // A non-null text means the schemas do not match; the till then neither finishes nor
            // polls again, and only Exit or closing the window ends the wait.
            var problem = MasterWait.VersionProblem(answer.Schema);
            if (problem is not null)
            {
                Log.Warning("Master schema {Master}, this till {Mine}", answer.Schema, MigrationRunner.NewestVersion);

                // It would never change on its own — a software update is
                // needed — so it is said plainly and stops checking, where
                // "reachable" would let the cashier sell on a book the main
                // till cannot read.
                _timer?.Dispose();
                _why.Text = problem;
                _why.Foreground = Ui.Red;
                // Hidden because retrying cannot help until the software is updated.
                _retry.IsVisible = false;
                return;
            }

            Finish(reached: true);
        }
        finally { _checking = false; }
    }

    private void Finish(bool reached)
    {
        // Stops polling so no further check starts once the result is set.
        _timer?.Dispose();
        _done.TrySetResult(reached);
    }
}
