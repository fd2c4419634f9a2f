using System.Text.RegularExpressions;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Till;

/// <summary>
/// The floor editor's rules without its looks: the choices it offers, the sizes a piece may take,
/// where new and pasted pieces go, and the words of its hints. Sizes are fractions of the room's
/// width (1 = <see cref="FloorUnits.Whole"/>); positions are in floor units.
/// </summary>
public static partial class FloorEditRules
{
    /// <summary>The width of the editor's tool panel.</summary>
    public const double PanelWidth = 300;

    /// <summary>How far a pasted copy moves from what it copies, in floor units.</summary>
    public const int PasteStep = 400;

    private const double Whole = FloorUnits.Whole;

    /// <summary>Ways of adding an object; any other key is a shape for <see cref="ShapeObject"/>.</summary>
    public static IReadOnlyList<DialogChoice> NewObjectChoices { get; } =
    [
        new("Од галеријата", "gallery", Emphasis.Normal, true),
        new("Своја слика…", "own", Emphasis.Normal, true),
        new("Натпис", "label", Emphasis.Normal, true),
        new("Правоаголник", "rect", Emphasis.Normal, true),
        new("Круг", "round", Emphasis.Normal, true),
        new("Овал", "oval", Emphasis.Normal, true),
        new("Мртов простор (не се седи)", "dead", Emphasis.Normal, true),
    ];

    /// <summary>The shapes of a table type; the keys are <see cref="TableShape"/> names.</summary>
    public static IReadOnlyList<DialogChoice> ShapeChoices { get; } =
    [
        new("Квадрат", nameof(TableShape.Square), Emphasis.Normal, true),
        new("Круг", nameof(TableShape.Round), Emphasis.Normal, true),
        new("Овал", nameof(TableShape.Oval), Emphasis.Normal, true),
    ];

    /// <summary>What can be done with a table type.</summary>
    public static IReadOnlyList<DialogChoice> TypeActions { get; } =
    [
        new("Избери слика…", "picture", Emphasis.Normal, true),
        new("Без слика", "nopicture", Emphasis.Normal, true),
        new("Облик…", "shape", Emphasis.Normal, true),
        new("Преименувај", "rename", Emphasis.Normal, true),
        new("Избриши", "delete", Emphasis.Normal, true),
    ];

    /// <summary>The fills of a shape or a label; "default" takes the fill back off.</summary>
    public static IReadOnlyList<DialogChoice> ColourChoices { get; } =
    [
        new("Основна", "default", Emphasis.Normal, true),
        new("Бела", "#FFFFFF", Emphasis.Normal, true),
        new("Дрво", "#B58E68", Emphasis.Normal, true),
        new("Зелена", "#7FA87A", Emphasis.Normal, true),
        new("Сина", "#6C9BD2", Emphasis.Normal, true),
        new("Црвена", "#D36A5C", Emphasis.Normal, true),
        new("Жолта", "#E8C35A", Emphasis.Normal, true),
        new("Сива", "#8A9099", Emphasis.Normal, true),
        new("Темна", "#3A3F46", Emphasis.Normal, true),
    ];

    /// <summary>The table types to edit, and a new one ("new"); the keys are the types' ids.</summary>
    public static IReadOnlyList<DialogChoice> TypeChoices(IReadOnlyList<TableType> types)
    {
        ArgumentNullException.ThrowIfNull(types);
        return [new("+ Нов тип", "new", Emphasis.Normal, true),
            .. types.Select(t => new DialogChoice(t.Name, t.Id.ToString(), Emphasis.Normal, true))];
    }

    /// <summary>The smallest and largest side of a piece, as fractions of the room's width.</summary>
    public static (double MinUnits, double MaxUnits) Limits(bool isDecor) => isDecor
        ? (100 / Whole, 1)
        : (FloorUnits.MinTableSize / Whole, FloorUnits.MaxTableSize / Whole);

    /// <summary>Whether a table is too small to be tapped on the floor screen.</summary>
    public static bool TooSmall(double width, double height, double aspect)
    {
        var shorter = aspect > 0 ? Math.Min(1, 1 / aspect) : 1;
        return Math.Min(width, height) < 0.06 * shorter;
    }

    /// <summary>Whether a piece shows a picture of its own shape, which keeps its proportions.</summary>
    public static bool HasOwnShape(int pictureWidth, int pictureHeight, TableShape shape) =>
        pictureWidth > 0 && pictureHeight > 0 && shape != TableShape.Round;

    /// <summary>The height that keeps a picture's proportions at <paramref name="width"/>.</summary>
    public static double TypedHeight(double width, int pictureWidth, int pictureHeight) =>
        pictureWidth > 0 && pictureHeight > 0 ? width * pictureHeight / pictureWidth : width;

    /// <summary>
    /// A piece made larger or smaller by steps in floor units: a round one stays round, one with
    /// a picture keeps its proportions when both sides change, and both stay within the limits.
    /// </summary>
    public static (double Width, double Height) Resize(double width, double height, bool isDecor, bool hasPicture,
        bool round, int widthStep, int heightStep)
    {
        var (min, max) = Limits(isDecor);
        var newWidth = Math.Clamp(width + widthStep / Whole, min, max);
        if (round) return (newWidth, newWidth);
        var newHeight = hasPicture && widthStep == heightStep && width > 0
            ? height * newWidth / width
            : height + heightStep / Whole;
        return (newWidth, Math.Clamp(newHeight, min, max));
    }

    /// <summary>The size at which a piece shows its picture undistorted, keeping its width.</summary>
    public static (double Width, double Height) RestoreShape(double width, int pictureWidth, int pictureHeight, bool isDecor)
    {
        var (min, max) = Limits(isDecor);
        return (width, Math.Clamp(TypedHeight(width, pictureWidth, pictureHeight), min, max));
    }

    /// <summary>The size of the first piece picked, for another: a round one takes the width for both sides.</summary>
    public static (double Width, double Height) SameSize(double width, double height, bool isDecor, bool round)
    {
        var (min, max) = Limits(isDecor);
        var w = Math.Clamp(width, min, max);
        return (w, round ? w : Math.Clamp(height, min, max));
    }

    /// <summary>The angle after turning by <paramref name="degrees"/>, from 0 to 359.</summary>
    public static int Rotate(int rotation, int degrees) => ((rotation + degrees) % 360 + 360) % 360;

    /// <summary>A position kept inside the room.</summary>
    public static int Inside(int position) => Math.Clamp(position, 0, FloorUnits.Whole);

    /// <summary>The section the copied pieces come from and the box around their positions.</summary>
    public static (Guid Section, int MinX, int MinY, int MaxX, int MaxY) CopiedBox(IReadOnlyList<FloorTable> tables,
        IReadOnlyList<FloorObject> objects)
    {
        ArgumentNullException.ThrowIfNull(tables);
        ArgumentNullException.ThrowIfNull(objects);
        var points = tables.Select(t => (X: t.X ?? 5000, Y: t.Y ?? 5000)).Concat(objects.Select(o => (o.X, o.Y))).ToList();
        if (points.Count == 0) return (Guid.Empty, 0, 0, 0, 0);
        var section = tables.Count > 0 ? tables[0].SectionId : objects[0].SectionId;
        return (section, points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));
    }

    /// <summary>
    /// How far pasted copies move: one step down and right in the same room (back the other way
    /// where that would leave it), not at all in another room.
    /// </summary>
    public static (int X, int Y) PasteOffset(bool sameSection, int minX, int minY, int maxX, int maxY)
    {
        if (!sameSection) return (0, 0);
        var x = maxX + PasteStep <= FloorUnits.Whole || minX - PasteStep < 0 ? PasteStep : -PasteStep;
        var y = maxY + PasteStep <= FloorUnits.Whole || minY - PasteStep < 0 ? PasteStep : -PasteStep;
        return (x, y);
    }

    /// <summary>
    /// A free name for a copy: the number at the end counted on ("5" gives "6", "Тераса 2" gives
    /// "Тераса 3"), else " 2", " 3"… added.
    /// </summary>
    public static async Task<string> CopyNameAsync(string name, Func<string, Task<bool>> taken)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(taken);
        var match = TrailingNumber().Match(name);
        var stem = match.Success ? name[..match.Index] : name + " ";
        var number = match.Success && long.TryParse(match.Value, out var n) ? n : 1;
        string candidate;
        do candidate = stem + ++number;
        while (await taken(candidate).ConfigureAwait(true));
        return candidate;
    }

    [GeneratedRegex(@"\d+$")]
    private static partial Regex TrailingNumber();

    /// <summary>What a delete of several removes ("3 маси и 1 предмет") and the note on the tables that stay.</summary>
    public static (string What, string Note) DeleteSummary(int tables, int objects, IReadOnlyList<string> busy)
    {
        ArgumentNullException.ThrowIfNull(busy);
        var parts = new List<string>();
        if (tables > 0) parts.Add(tables == 1 ? "1 маса" : $"{tables} маси");
        if (objects > 0) parts.Add(objects == 1 ? "1 предмет" : $"{objects} предмети");
        var note = busy.Count == 0 ? string.Empty
            : $" Масите со отворена сметка остануваат: {string.Join(", ", busy)}.";
        return (parts.Count == 0 ? "ништо" : string.Join(" и ", parts), note);
    }

    public static string SeveralHint(int count) =>
        $"Избрани се {count}. Повлечи ги заедно, порамни ги, изедначи им ја големината или избриши ги.";

    public static string DeadSpaceHint(string name) =>
        $"„{name}“ стои на мртов простор, каде гостите не седат. Помести ја.";

    public static string TooSmallHint(string name) =>
        $"„{name}“ е премала за да се допре на екранот. Зголеми ја.";

    /// <summary>A label with <paramref name="text"/> in the middle of the room.</summary>
    public static FloorObject LabelObject(Guid sectionId, string text) =>
        new(Guid.Empty, sectionId, FloorObjectKind.Label, 5000, 5000, 1600, 450, 0, TableShape.Square, null, null, text);

    /// <summary>A shape ("rect", "round", "oval") or dead space ("dead") in the middle of the room.</summary>
    public static FloorObject ShapeObject(Guid sectionId, string key) => key switch
    {
        "dead" => new(Guid.Empty, sectionId, FloorObjectKind.DeadSpace, 5000, 5000, 1400, 1400, 0, TableShape.Square, null, null, null),
        "round" => new(Guid.Empty, sectionId, FloorObjectKind.Shape, 5000, 5000, 1200, 1200, 0, TableShape.Round, null, null, null),
        "oval" => new(Guid.Empty, sectionId, FloorObjectKind.Shape, 5000, 5000, 1800, 1000, 0, TableShape.Oval, null, null, null),
        _ => new(Guid.Empty, sectionId, FloorObjectKind.Shape, 5000, 5000, 1800, 1000, 0, TableShape.Square, null, null, null),
    };

    /// <summary>An object showing <paramref name="picture"/> in the middle of the room, in its proportions.</summary>
    public static FloorObject PictureObject(Guid sectionId, ImportedPicture picture, TableShape shape)
    {
        ArgumentNullException.ThrowIfNull(picture);
        const int width = 1200;
        var height = shape == TableShape.Round ? width
            : (int)Math.Round(TypedHeight(width / Whole, picture.Width, picture.Height) * Whole);
        return new FloorObject(Guid.Empty, sectionId, FloorObjectKind.Picture, 5000, 5000, width,
            Math.Clamp(height, 100, FloorUnits.Whole), 0, shape, picture.FileName, null, null);
    }
}
