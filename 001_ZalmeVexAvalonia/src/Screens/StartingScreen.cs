using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ZalmeVex.Avalonia.Controls;

namespace ZalmeVex.Avalonia.Screens;

/// <summary>Startup work shown as it happens — never a silent pause at the
/// login form.</summary>
public sealed class StartingScreen : Grid
{
    private readonly TextBlock _step;

    public StartingScreen()
    {
        // Kept as a field so Show can replace only this line while the title and progress bar stay
        // fixed.
        _step = new TextBlock
        {
            Text = "Се вчитува…",
            FontSize = 16,
            MinHeight = 22, // reserved so the spinner below does not shift as it changes
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Ui.Muted,
        };

        // The same soft, window-wide scene and the same centred white card the
        // login form uses — so the app opens and closes on one consistent
        // surface instead of flashing the bare window at either end.
        var backdrop = new LoginBackdrop();
        // Added first so it draws beneath the card.
        Children.Add(backdrop);

        // What is happening, in words: a till with no connection and no
        // account is otherwise only a silence that can look like a hang.
        var card = new Border
        {
            Width = 432,
            Background = Ui.White,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(30, 26),
            BoxShadow = BoxShadows.Parse("0 10 40 0 #66000000"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel
            {
                Spacing = 14,
                Children =
                {
                    new TextBlock
                    {
                        Text = "galreRo се подготвува",
                        FontSize = 22,
                        FontWeight = FontWeight.Bold,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Foreground = Ui.Ink,
                    },
                    _step,
                    new ProgressBar { IsIndeterminate = true, Height = 8, Margin = new Thickness(10, 4) },
                },
            },
        };
        Children.Add(card);

        // The backdrop draws the card's edges to cut out of its scene — kept in
        // step as the card settles during the first layout passes.
        LayoutUpdated += (_, _) =>
        {
            // TranslatePoint returns null until the card and backdrop share a visual tree, so
            // early passes are skipped and the cut-out is set once layout places the card.
            if (card.TranslatePoint(default, backdrop) is { } at)
                backdrop.Card = new Rect(at, card.Bounds.Size);
        };
    }

    /// <summary>
    /// Safe to call from any thread: the text change is posted to the UI thread, and the last step
    /// posted is the one left showing.
    /// </summary>
    public void Show(string step) => Dispatcher.UIThread.Post(() => _step.Text = step);
}
