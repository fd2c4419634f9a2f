/*
 * Holds the init-only data for one item on a floor plan, set through an object initializer:
 * identity and labels, geometry as fractions of the floor, status flags and optional decor data,
 * with no logic of its own.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Controls;

/// <summary>The floor's look.</summary>
public sealed class PlanItem
{
    /// <summary>
    /// Required, so any object initializer that omits Id fails to compile.
    /// </summary>
    public required Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string? SubCaption { get; init; }
    public TableShape Shape { get; init; }
    /// <summary>
    /// Unset X and Y default to 0.5, half of each floor dimension.
    /// </summary>
    public double X { get; init; } = 0.5;                    // floor fractions
    public double Y { get; init; } = 0.5;
    /// <summary>
    /// The default size of 0.09 is nine percent of each floor dimension.
    /// </summary>
    public double Width { get; init; } = 0.09;
    public double Height { get; init; } = 0.09;
    public int Rotation { get; init; }
    public Bitmap? Picture { get; init; }
    public TableState State { get; init; }
    public string? Badge { get; init; }                      // the dark type pill
    public FloorAlert Alert { get; init; }
    public bool HasNote { get; init; }
    public string? Reservation { get; init; }
    public string? Call { get; init; }
    public string? Kitchen { get; init; }
    public bool KitchenAlarm { get; init; }
    /// <summary>
    /// Null means no pace value, which is distinct from 0.
    /// </summary>
    public float? Heat { get; init; }                        // 0..1 pace
    public bool Faded { get; init; }                        // unmatched by the search

    public FloorObjectKind? Decor { get; init; }
    public Color? Fill { get; init; }                        // a decor's colour, then as a table's
    public string? Text { get; init; }
}
