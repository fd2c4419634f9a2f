using ZalmeVex.Core.Ports;

namespace ZalmeVex.Till;

/// <summary>
/// Puts the tables that have no place on the plan yet into free spots of a grid across the room,
/// clear of the tables already placed. Placed tables are given back as they are.
/// </summary>
public static class FloorAutoLayout
{
    /// <summary>The grid's step, in floor units of the room's width.</summary>
    public const int Step = 1400;

    /// <summary>The tables in the same order, each with a place; <paramref name="aspect"/> is the room's width over height.</summary>
    public static IReadOnlyList<FloorTable> Place(IReadOnlyList<FloorTable> tables, double aspect)
    {
        ArgumentNullException.ThrowIfNull(tables);
        if (tables.All(t => t.IsPlaced)) return tables;
        aspect = aspect > 0 && !double.IsNaN(aspect) ? aspect : 16d / 9;
        var columns = Math.Max(1, FloorUnits.Whole / Step);
        var rows = Math.Max(1, (int)(FloorUnits.Whole / aspect / Step));
        var taken = tables.Where(t => t.IsPlaced).ToList();
        var cell = 0;
        var result = new List<FloorTable>(tables.Count);
        foreach (var table in tables)
        {
            if (table.IsPlaced)
            {
                result.Add(table);
                continue;
            }
            FloorTable placed;
            // Cells under a placed table are passed over; when the grid is full, the rest share it.
            do
            {
                var (c, r) = (cell % columns, cell / columns % rows);
                placed = table with
                {
                    X = (int)((c + 0.5) * FloorUnits.Whole / columns),
                    Y = (int)((r + 0.5) * FloorUnits.Whole / rows),
                };
                cell++;
            } while (cell <= columns * rows && taken.Any(t => Overlap(t, placed, aspect)));
            taken.Add(placed);
            result.Add(placed);
        }
        return result;
    }

    /// <summary>Whether two tables cover each other; X runs along the width, Y along the height.</summary>
    private static bool Overlap(FloorTable a, FloorTable b, double aspect)
    {
        double dx = Math.Abs(a.X!.Value - b.X!.Value);
        double dy = Math.Abs(a.Y!.Value - b.Y!.Value) / aspect;
        return dx < (a.EffectiveWidth + b.EffectiveWidth) / 2d && dy < (a.EffectiveHeight + b.EffectiveHeight) / 2d;
    }
}
