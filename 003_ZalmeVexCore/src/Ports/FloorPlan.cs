using System.Text.Json;

namespace ZalmeVex.Core.Ports;

/// <summary>
/// A section of the floor with its background picture. Sizes of the picture are in pixels; zero
/// when there is no picture.
/// </summary>
public sealed record FloorSection(Guid Id, string Name, string? ImageFile, int ImageWidth, int ImageHeight)
{
    public bool HasImage => !string.IsNullOrEmpty(ImageFile) && ImageWidth > 0 && ImageHeight > 0;

    /// <summary>Width over height of the room: the picture's, else 16:9.</summary>
    public double Aspect => HasImage ? (double)ImageWidth / ImageHeight : 16d / 9;
}

/// <summary>
/// A table on the floor plan. Position and size are in <see cref="FloorUnits"/>; X and Y are null
/// while the table is not placed, and a size of 0 means the default size.
/// </summary>
public sealed record FloorTable(Guid Id, Guid SectionId, string Name, bool IsFixed, int? X, int? Y, int Width, int Height,
    TableShape Shape, int Rotation = 0, Guid? TypeId = null)
{
    public bool IsPlaced => X is not null && Y is not null;
    public int EffectiveWidth => Width > 0 ? Width : FloorUnits.DefaultTableSize;
    public int EffectiveHeight => Height > 0 ? Height : FloorUnits.DefaultTableSize;
}

/// <summary>A kind of table, drawn with its shape or picture.</summary>
public sealed record TableType(Guid Id, string Name, TableShape Shape, string? ImageFile = null);

/// <summary>A decorative object on a section's plan; sizes in <see cref="FloorUnits"/>.</summary>
public sealed record FloorObject(Guid Id, Guid SectionId, FloorObjectKind Kind, int X, int Y, int Width, int Height, int Rotation,
    TableShape Shape, string? ImageFile, string? Color, string? Text);

/// <summary>
/// The whole floor design as one saved plan: sections, fixed tables, table types and objects.
/// Format 2 added the objects, so older plans have none.
/// </summary>
public sealed record FloorBackup(int Format, FloorBackupSection[] Sections, FloorBackupTable[] Tables, FloorBackupType[] Types,
    FloorBackupObject[]? Objects)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>How the plan is written as JSON, both for the hash and for Stratus.</summary>
    public static JsonSerializerOptions Json => JsonOptions;

    /// <summary>Whether the plan holds anything to restore.</summary>
    public bool HasPlan => Sections.Length > 0 || Tables.Length > 0;

    /// <summary>The picture files the plan refers to, each once.</summary>
    public IEnumerable<string> ImageNames =>
        Sections.Select(s => s.ImageFile)
            .Concat(Types.Select(t => t.ImageFile))
            .Concat((Objects ?? []).Select(o => o.ImageFile))
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name!)
            .Distinct(StringComparer.Ordinal);
}
