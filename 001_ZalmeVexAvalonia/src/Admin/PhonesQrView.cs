using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>
/// A QR code drawn from its modules (<see cref="ZalmeVex.Printing.QrCode.Modules"/>): dark squares
/// on white, filling the control's square.
/// </summary>
public sealed class PhonesQrView : Control
{
    private bool[,]? _modules;

    /// <summary>The code to draw; null draws nothing.</summary>
    public bool[,]? Modules
    {
        get => _modules;
        set { _modules = value; InvalidateVisual(); }
    }

    public override void Render(DrawingContext context)
    {
        var side = Math.Min(Bounds.Width, Bounds.Height);
        var box = new Rect((Bounds.Width - side) / 2, (Bounds.Height - side) / 2, side, side);
        context.FillRectangle(Brushes.White, box);
        Draw(context, _modules, box);
    }

    /// <summary>Draws the modules into <paramref name="box"/>, each a square of the box's side over the count.</summary>
    public static void Draw(DrawingContext g, bool[,]? modules, Rect box)
    {
        ArgumentNullException.ThrowIfNull(g);
        if (modules is null || modules.GetLength(0) == 0) return;
        var count = modules.GetLength(0);
        var cell = Math.Min(box.Width, box.Height) / count;
        for (var y = 0; y < count; y++)
            for (var x = 0; x < count; x++)
                if (modules[y, x])
                    // A hair wider than the cell, so no seam shows between neighbours.
                    g.FillRectangle(Brushes.Black, new Rect(box.X + x * cell, box.Y + y * cell, cell + 0.5, cell + 0.5));
    }
}
