namespace ZalmeVex.Till;

/// <summary>A piece's axis-aligned bounds on the editor's canvas, in pixels.</summary>
public sealed record FloorBox(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public double CentreX => X + Width / 2;
    public double CentreY => Y + Height / 2;
}

/// <summary>The editor's arithmetic: lining pieces up and snapping a dragged one to the others.</summary>
public static class FloorLayoutMath
{
    /// <summary>
    /// The new centre of each box after lining them up: against the anchor's edge or middle when
    /// one is given, else against the outermost of the group; spreading keeps the two outer boxes
    /// and leaves equal gaps between the rest.
    /// </summary>
    public static IReadOnlyList<(double X, double Y)> Arrange(IReadOnlyList<FloorBox> boxes, FloorAlign how, int? anchor)
    {
        ArgumentNullException.ThrowIfNull(boxes);
        var centres = boxes.Select(b => (b.CentreX, b.CentreY)).ToArray();
        if (boxes.Count < 2) return centres;
        FloorBox? by = anchor is { } a && a >= 0 && a < boxes.Count ? boxes[a] : null;
        for (var i = 0; i < boxes.Count; i++)
        {
            var b = boxes[i];
            centres[i] = how switch
            {
                FloorAlign.Left => ((by?.X ?? boxes.Min(o => o.X)) + b.Width / 2, b.CentreY),
                FloorAlign.Right => ((by?.Right ?? boxes.Max(o => o.Right)) - b.Width / 2, b.CentreY),
                FloorAlign.CenterHorizontal => (by?.CentreX ?? boxes.Average(o => o.CentreX), b.CentreY),
                FloorAlign.Top => (b.CentreX, (by?.Y ?? boxes.Min(o => o.Y)) + b.Height / 2),
                FloorAlign.Bottom => (b.CentreX, (by?.Bottom ?? boxes.Max(o => o.Bottom)) - b.Height / 2),
                FloorAlign.CenterVertical => (b.CentreX, by?.CentreY ?? boxes.Average(o => o.CentreY)),
                _ => centres[i],
            };
        }
        if (how is FloorAlign.DistributeHorizontally or FloorAlign.DistributeVertically && boxes.Count >= 3)
        {
            var across = how == FloorAlign.DistributeHorizontally;
            var order = Enumerable.Range(0, boxes.Count).OrderBy(i => across ? boxes[i].X : boxes[i].Y).ToList();
            var first = boxes[order[0]];
            var last = boxes[order[^1]];
            var span = across ? last.Right - first.X : last.Bottom - first.Y;
            var gap = (span - boxes.Sum(b => across ? b.Width : b.Height)) / (boxes.Count - 1);
            var at = across ? first.X : first.Y;
            foreach (var i in order)
            {
                var b = boxes[i];
                var size = across ? b.Width : b.Height;
                centres[i] = across ? (at + size / 2, b.CentreY) : (b.CentreX, at + size / 2);
                at += size + gap;
            }
        }
        return centres;
    }

    /// <summary>
    /// Where a piece wanted at (<paramref name="x"/>, <paramref name="y"/>) settles: each axis
    /// moves onto the nearest edge or middle of another piece within
    /// <paramref name="tolerance"/> pixels, and the line it snapped to is handed back as a guide.
    /// </summary>
    public static (double X, double Y, double? GuideX, double? GuideY) Snap(
        double x, double y, double halfWidth, double halfHeight, IEnumerable<FloorBox> others, double tolerance)
    {
        ArgumentNullException.ThrowIfNull(others);
        double? guideX = null, guideY = null;
        double bestX = tolerance, bestY = tolerance;
        double snappedX = x, snappedY = y;
        foreach (var o in others)
        {
            // Own left, middle, right against their left, middle and right.
            foreach (var (own, offset) in new[] { (x - halfWidth, halfWidth), (x, 0.0), (x + halfWidth, -halfWidth) })
                foreach (var line in new[] { o.X, o.CentreX, o.Right })
                    if (Math.Abs(own - line) <= bestX)
                        (bestX, snappedX, guideX) = (Math.Abs(own - line), line + offset, line);
            foreach (var (own, offset) in new[] { (y - halfHeight, halfHeight), (y, 0.0), (y + halfHeight, -halfHeight) })
                foreach (var line in new[] { o.Y, o.CentreY, o.Bottom })
                    if (Math.Abs(own - line) <= bestY)
                        (bestY, snappedY, guideY) = (Math.Abs(own - line), line + offset, line);
        }
        return (snappedX, snappedY, guideX, guideY);
    }
}
