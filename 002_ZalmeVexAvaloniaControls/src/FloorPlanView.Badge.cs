using Avalonia.Media;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Controls;

/// <summary>The plan's other half: which items go down first, and the pill under a table.</summary>
public sealed partial class FloorPlanView
{
    private static readonly Color BadgeFace = Color.FromRgb(31, 42, 54);

    /// <summary>Scenery is painted before every table, so a table always lies on top.</summary>
    private static bool PaintedFirst(PlanItem item) => item.Decor.HasValue;

    /// <summary>The dark pill on a table's lower edge with its <see cref="PlanItem.Badge"/>;
    /// amber or red while its timer calls (<see cref="PlanItem.Alert"/>).</summary>
    private static void DrawBadge(DrawingContext context, PlanItem item, double unit, global::Avalonia.Point centre)
    {
        if (string.IsNullOrEmpty(item.Badge))
        {
            return;
        }

        Color back = item.Alert switch
        {
            FloorAlert.Amber => Warning,
            FloorAlert.Red or FloorAlert.Bill => Danger,
            _ => BadgeFace,
        };
        Pill(context, item.Badge, EdgeOf(item, unit, centre, new global::Avalonia.Vector(0, 1)), back, Colors.White);
    }
}
