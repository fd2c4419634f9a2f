/*
 * Builds the tap tiles for tables on the floor plan: free tables are plain with dark ink, and
 * every other state is tinted with its plan colour and uses white text. Create and Update share
 * Body, KindOf and the plan colour, so a refreshed tile looks the same as a new one. The table
 * name is stored in Tag, which is how NameOf tells which table a tile stands for.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Screens;

/// <summary>
/// Builds and refreshes the tap tiles that stand for tables on the floor plan.
/// </summary>
public static class TableTile
{
    private static IBrush Stripe(TableState state)
    {
        // Free tables get the plain line brush. Other states get their plan colour darkened to 52
        // percent per channel, so a red of 200 becomes 104, and FromRgb makes the result fully
        // opaque.
        if (state == TableState.Free)
        {
            return Ui.Line;
        }

        var colour = ((ISolidColorBrush)FloorPlanView.Colour(state)).Color;
        return new SolidColorBrush(Color.FromRgb((byte)(colour.R * 0.52), (byte)(colour.G * 0.52), (byte)(colour.B * 0.52)));
    }

    public static Tap Create(string name, string subtitle, string subCaption, TableState state, FloorAlert alert, bool calling)
    {
        // Every tile is 160 by 140; Tag carries the name that NameOf later reads back.
        return new Tap(Body(name, subtitle, subCaption, state, alert, calling), KindOf(state), FloorPlanView.Colour(state))
        {
            Width = 160,
            Height = 140,
            Margin = new Thickness(8),
            Tag = name,
        };
    }

    public static void Update(Tap tile, string name, string subtitle, string subCaption, TableState state, FloorAlert alert, bool calling)
    {
        ArgumentNullException.ThrowIfNull(tile);
        // Reshapes the existing tile in place instead of replacing it, using the same body, kind
        // and colour that Create uses.
        tile.Reshape(Body(name, subtitle, subCaption, state, alert, calling), KindOf(state), FloorPlanView.Colour(state));
        tile.Tag = name;
    }

    /// <summary>
    /// Returns an empty string for a null tile or for a Tag that is not a string.
    /// </summary>
    public static string NameOf(Tap tile) => tile?.Tag as string ?? string.Empty;

    private static TapKind KindOf(TableState state) => state == TableState.Free ? TapKind.Plain : TapKind.Tinted;

    private static Control Body(string name, string subtitle, string subCaption, TableState state, FloorAlert alert, bool calling)
    {
        IBrush ink = state == TableState.Free ? Ui.Ink : Ui.White;
        // Tinted tiles draw the caption in white at alpha 235, slightly softer than the title;
        // free tiles use the normal ink.
        IBrush softInk = state != TableState.Free
            ? new SolidColorBrush(Color.FromArgb(235, 255, 255, 255))
            : Ui.Ink;

        // The rows are a 12 pixel state stripe, the name filling the space between, and an Auto
        // caption row that collapses when no caption is added.
        var grid = new Grid { RowDefinitions = new RowDefinitions("12,*,Auto") };
        grid.Children.Add(new Border { Background = Stripe(state) });

        var title = new TextBlock
        {
            Text = name,
            FontSize = 26,
            FontWeight = FontWeight.Bold,
            Foreground = ink,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(6, 0),
        };
        Grid.SetRow(title, 1);
        grid.Children.Add(title);

        // The subtitle takes priority, and subCaption shows only when the subtitle is blank; with
        // both blank, the caption row stays empty.
        var caption = string.IsNullOrWhiteSpace(subtitle) ? subCaption : subtitle;
        if (!string.IsNullOrWhiteSpace(caption))
        {
            var line = new TextBlock
            {
                Text = caption,
                FontSize = 13,
                Foreground = softInk,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(6, 0, 6, 10),
            };
            Grid.SetRow(line, 2);
            grid.Children.Add(line);
        }

        return grid;
    }
}
