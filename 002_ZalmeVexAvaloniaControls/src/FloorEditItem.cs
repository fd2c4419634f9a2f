using Avalonia.Media;
using Avalonia.Media.Imaging;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Avalonia.Controls;

/// <summary>
/// One piece on the floor plan being edited: a table or a piece of decor.
/// </summary>
public sealed class FloorEditItem
{
    /// <summary>The piece's identity.</summary>
    public required Guid Id { get; init; }

    /// <summary>The piece's own name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// A second line under the name.
    /// </summary>
    public string? SubCaption { get; set; }

    /// <summary>Where its centre stands across the floor, 0–1.</summary>
    public double X { get; set; } = 0.5;

    /// <summary>Where its centre stands down the floor, 0–1.</summary>
    public double Y { get; set; } = 0.5;

    /// <summary>Reach along the floor, 0–1.</summary>
    public double Width { get; set; } = 0.09;

    /// <summary>Reach across the floor, 0–1.</summary>
    public double Height { get; set; } = 0.09;

    /// <summary>
    /// The outline a table is drawn with.
    /// </summary>
    public TableShape Shape { get; set; }

    /// <summary>
    /// The piece's turn.
    /// </summary>
    public int Rotation { get; set; }

    public Bitmap? Picture { get; set; }

    /// <summary>
    /// Zero when there is no picture, so callers can read a size without a null check.
    /// </summary>
    public int PictureWidth => Picture?.PixelSize.Width ?? 0;

    public int PictureHeight => Picture?.PixelSize.Height ?? 0;

    /// <summary>
    /// What this piece draws when it is not a table; <c>null</c> for a table.
    /// </summary>
    public FloorObjectKind? Decor { get; init; }

    /// <summary>Whether the piece is decor rather than a table.</summary>
    public bool IsDecor => Decor is not null;

    /// <summary>
    /// The piece's own colour, if it has one.
    /// </summary>
    public Color? Fill { get; set; }

    /// <summary>
    /// A word written over the piece.
    /// </summary>
    public string? Text { get; set; }

    /// <summary>
    /// Whether the piece is judged too small.
    /// </summary>
    public bool TooSmall { get; set; }

    /// <summary>
    /// The piece as a plan item.
    /// </summary>
    internal PlanItem ToPlan() => new()
    {
        Id = Id,
        Name = Name,
        SubCaption = SubCaption,
        X = X,
        Y = Y,
        Width = Width,
        Height = Height,
        Shape = Shape,
        Rotation = Rotation,
        Picture = Picture,
        Decor = Decor,
        Fill = Fill,
        Text = Text
    };
}
