using Avalonia.Media;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>Еден ред во табела: тага, ќелии и изглед.</summary>
public sealed record CatalogueRow(
    object Tag,
    IReadOnlyList<string> Cells,
    IBrush? Ink = null,
    IReadOnlyDictionary<int, IBrush>? CellInk = null,
    IBrush? Back = null,
    bool Bold = false,
    bool Selectable = true);

/// <summary>Една колона во табела: наслов, ширина и дали е порамнета десно.</summary>
public sealed record CatalogueColumn(string Header, string Width, bool Right = false);
