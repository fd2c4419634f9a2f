/*
 * Shows a non-blocking orange banner in the window's overlay layer while a remote support session
 * is active, with the staff name, the end time and a stop button. Watch attaches the banner, links
 * it to the window's support object and refreshes it on every Changed event. Attach centres the
 * banner at the top of the window and places it again when the window opens and whenever its
 * bounds change. Update reads the support state and passes it to Show, which hides the banner
 * unless the session is active.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Screens;

/// <summary>
/// A small, non-blocking banner: it says which external staff/session is active and until when,
/// and exposes the single stop action.
/// </summary>
public sealed class RemoteSupportBanner : Border
{
    public const string Text = "Далечинска поддршка е активна — Примерсофт";

    readonly TextBlock _until;
    readonly Tap _stop;
    /// <summary>
    /// Null when the banner was made by Attach alone; then Стоп only hides the banner.
    /// </summary>
    RemoteSupport? _support;

    public RemoteSupportBanner()
    {
        _until = new TextBlock
        {
            FontSize = 13,
            Foreground = Ui.White,
            Opacity = 0.9,
        };
        _stop = new Tap("Стоп", null, TapKind.Danger, null, 15)
        {
            Width = 96,
            Height = 40,
        };
        Background = Ui.Orange;
        CornerRadius = new CornerRadius(6);
        Padding = new Thickness(14, 4, 6, 4);
        Height = 52;
        BoxShadow = BoxShadows.Parse("0 2 8 0 #55000000");
        IsVisible = false;

        var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        labels.Children.Add(new TextBlock
        {
            Text = "Далечинска поддршка е активна",
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            Foreground = Ui.White,
        });
        labels.Children.Add(_until);
        var row = new DockPanel();
        DockPanel.SetDock(_stop, Dock.Right);
        row.Children.Add(_stop);
        row.Children.Add(labels);
        Child = row;

        _stop.Click += async (_, _) =>
        {
            // Disabled while stopping so repeated clicks don't start overlapping stops; the
            // finally re-enables it even if StopAsync throws.
            _stop.Enabled = false;
            try
            {
                if (_support is not null)
                {
                    await _support.StopAsync("Запрено на касата („Стоп“).");
                }
                else
                {
                    IsVisible = false;
                }
            }
            finally
            {
                _stop.Enabled = true;
            }
        };
    }

    public static RemoteSupportBanner Watch(MainWindow window)
    {
        var banner = Attach(window);
        banner._support = RemoteSupport.For(window.Services);
        // Posting runs Update on the UI thread, whichever thread raises Changed.
        banner._support.Changed += () => Dispatcher.UIThread.Post(banner.Update);
        // An immediate update shows a session that is already active without waiting for a change.
        banner.Update();
        return banner;
    }

    internal static RemoteSupportBanner Attach(Window window)
    {
        var banner = new RemoteSupportBanner();
        void Place()
        {
            var overlay = OverlayLayer.GetOverlayLayer(window);
            if (overlay is null) { return; }
            // Place runs on every resize, so the banner is added to the overlay only the first
            // time.
            if (banner.Parent is null) { overlay.Children.Add(banner); }
            const double maxWidth = 560;
            // Width is window width minus 600, kept between 420 and 560: a 1280 window gives 680,
            // capped to 560; a 900 window gives 300, raised to 420, left at (900−420)/2 = 240.
            var width = Math.Min(maxWidth, Math.Max(420, window.Bounds.Width - 600));
            banner.Width = width;
            Canvas.SetLeft(banner, (window.Bounds.Width - width) / 2);
            Canvas.SetTop(banner, 8);
        }
        window.Opened += (_, _) => Place();
        window.PropertyChanged += (_, e) =>
        {
            if (e.Property == BoundsProperty) { Place(); }
        };
        Dispatcher.UIThread.Post(Place);
        return banner;
    }

    void Update()
    {
        // A null support object counts as inactive.
        var active = _support?.State == RemoteSupportState.Active;
        Show(active, _support?.EndsAt, _support?.Staff ?? string.Empty);
    }

    internal void Show(bool active, DateTime? endsAt, string staff)
    {
        IsVisible = active;
        if (!active) { return; }
        void Say()
        {
            var until = endsAt is { } instant
                ? "до " + instant.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)
                : string.Empty;
            // Empty parts are dropped, so no stray separators appear when the staff name or end
            // time is missing.
            _until.Text = string.Join(" · ",
                new[] { "Примерсофт", staff, until }.Where(part => part.Length > 0));
        }
        Say();
    }
}
