using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Dialogs;

/// <summary>
/// One tile of a picture dialog. A tile without a picture shows a dashed outline of its <see cref="Shape"/>.
/// The item is a record, so two items are equal by value.
/// </summary>
public sealed record PictureChoiceItem(string Text, string Key, Bitmap? Picture = null, TableShape Shape = TableShape.Square);

/// <summary>
/// A dialog of picture tiles, each a picture with its text under it. Tapping a tile closes the dialog with that tile's key;
/// cancelling closes it with none.
/// </summary>
public sealed class PictureChoiceDialog : Dialog<string>
{
    /// <summary>
    /// Each tile takes a 150px square plus a 10px gap on its right and bottom, which gives the
    /// 160px slot that WidthFor counts on.
    /// </summary>
    private const int TileSize = 150;
    private const int Gap = 10;

    /// <summary>
    /// The width is worked out from the choices before the body runs, so the null check below comes
    /// after WidthFor has already enumerated them.
    /// </summary>
    public PictureChoiceDialog(string caption, IEnumerable<PictureChoiceItem> choices) : base(WidthFor(choices))
    {
        ArgumentNullException.ThrowIfNull(choices);

        var grid = new WrapPanel();
        foreach (var choice in choices)
        {
            var tile = new Tap(Face(choice), TapKind.Plain)
            {
                Width = TileSize,
                Height = TileSize,
                Margin = new Thickness(0, 0, Gap, Gap),
            };
            // Each tile's handler keeps the key of its own choice, so a tap closes the dialog with
            // that tile's key.
            var key = choice.Key;
            tile.Click += (_, _) => Close(key);
            grid.Children.Add(tile);
        }

        var title = Caption(caption);
        title.HorizontalAlignment = HorizontalAlignment.Left;
        title.Margin = new Thickness(0, 0, 0, 12);

        var cancel = new Tap("Откажи", "Esc", TapKind.Warning, fontSize: 16)
        {
            Width = 180,
            Height = 56,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0),
        };
        // A null result means the dialog was cancelled; a tap on a tile always returns that tile's
        // key.
        cancel.Click += (_, _) => Close(null);

        // The grid scrolls, the title and the cancel row hold their place - a picture list can run to dozens of cashiers.
        var layout = new DockPanel { MaxHeight = (MainWindow.Current?.Bounds.Height ?? 768) - 140 };
        DockPanel.SetDock(title, Dock.Top);
        DockPanel.SetDock(cancel, Dock.Bottom);
        layout.Children.Add(title);
        layout.Children.Add(cancel);
        layout.Children.Add(new ScrollViewer { Content = grid });
        Child = layout;
    }

    /// <summary>
    /// The dialog's width: enough 160px columns (a 150px tile and a 10px gap) for the tiles to fit in the rows that the window's
    /// height allows, at least four, but no more than there are tiles or than the window's width holds.
    /// </summary>
    private static double WidthFor(IEnumerable<PictureChoiceItem> choices)
    {
        // An empty list counts as one tile, so the column sum below never divides into zero
        // columns.
        var count = Math.Max(1, choices.Count());
        const int slot = 160;
        var available = MainWindow.Current?.Bounds.Size ?? new Size(1366, 768);
        // Rows that fit under the title and cancel row. On the 1366x768 fallback this is
        // (768-260)/160, which gives 3.
        var height = Math.Max(1, (int)((available.Height - 260) / slot));
        // Columns the window can hold. On 1366 this is (1366-120)/160, which gives 7.
        var across = Math.Max(1, (int)((available.Width - 120) / slot));
        // Ceiling of tiles per row count, at least 4, capped by the tile count and by what fits
        // across. With 20 tiles on 1366x768 this is ceil(20/3) = 7, so the width is 7*160+72 =
        // 1192. With 2 tiles the 4 is capped to 2, which gives 392.
        var columns = Math.Clamp(Math.Max(4, (count + height - 1) / height), 1, Math.Max(1, Math.Min(count, across)));
        return (columns * slot) + 52 + 20;
    }

    /// <summary>A picture over its name; without a picture an outline of the shape.</summary>
    private static Control Face(PictureChoiceItem choice)
    {
        Control art = choice.Picture is { } picture
            ? new Image { Source = picture, Stretch = Stretch.Uniform }
            : new ShapeOutline(choice.Shape);
        art.Margin = new Thickness(10, 10, 10, 0);

        var label = new TextBlock
        {
            Text = choice.Text,
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            Foreground = Ui.Ink,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 2,
            Height = 40,
            Margin = new Thickness(5, 0, 5, 6),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var dock = new DockPanel();
        DockPanel.SetDock(label, Dock.Bottom);
        dock.Children.Add(label);
        dock.Children.Add(art);
        return dock;
    }

    /// <summary>
    /// A dashed outline of a table shape: a rounded square for a square table, otherwise an ellipse, wider for a rectangular one.
    /// </summary>
    private sealed class ShapeOutline(TableShape shape) : Control
    {
        public override void Render(DrawingContext context)
        {
            var bounds = Bounds;
            // The outline fills three quarters of the smaller side, so it stays clear of the
            // tile's edges in either orientation.
            var side = Math.Min(bounds.Width, bounds.Height) * 3 / 4;
            // A rectangular table is drawn 4/3 of the side wide and 3/4 of it tall, centred. With
            // a side of 60 that is an 80x45 ellipse.
            var rect = shape == TableShape.Oval
                ? new Rect((bounds.Width - (side * 4 / 3)) / 2, (bounds.Height - (side * 3 / 4)) / 2, side * 4 / 3, side * 3 / 4)
                : new Rect((bounds.Width - side) / 2, (bounds.Height - side) / 2, side, side);
            var pen = new Pen(Ui.Muted, 2, new DashStyle([3, 2], 0));
            if (shape == TableShape.Square)
            {
                context.DrawRectangle(null, pen, rect, 6, 6);
            }
            else
            {
                context.DrawEllipse(null, pen, rect.Center, rect.Width / 2, rect.Height / 2);
            }
        }
    }
}
