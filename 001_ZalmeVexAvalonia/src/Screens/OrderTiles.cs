using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using ZalmeVex.Avalonia.Controls;

namespace ZalmeVex.Avalonia.Screens;

/// <summary>
/// Marks a sold-out tile without taking it off the board: a white wash over the face and a
/// red band with the word at the bottom. Neither layer takes clicks.
/// </summary>
internal static class OrderTiles
{
    /// <summary>
    /// Semi-transparent white, so the face stays readable underneath while looking faded.
    /// </summary>
    private static readonly IBrush Wash = new SolidColorBrush(Color.FromArgb(130, 255, 255, 255));
    private static readonly IBrush Band = new SolidColorBrush(Color.FromArgb(0xDC, 198, 40, 40));

    /// <summary>
    /// The tile keeps its click handler; only the overlays ignore hits, so a sold-out product can
    /// still be tapped.
    /// </summary>
    public static Control SoldOut(Control face)
    {
        var stack = new Grid();
        // The face goes in first because later Grid children draw on top; reversing the order
        // would hide the band and wash.
        stack.Children.Add(face);
        stack.Children.Add(new Border { Background = Wash, IsHitTestVisible = false });
        stack.Children.Add(new Border
        {
            Background = Band, Height = 36, VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 1), IsHitTestVisible = false,
            Child = new TextBlock
            {
                Text = "НЕМА", FontSize = 17, FontWeight = FontWeight.Bold, Foreground = Ui.White,
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            },
        });
        return stack;
    }
}
