using ZalmeVex.Core.Ports;

namespace ZalmeVex.Till;

/// <summary>A picture that ships with the till: a table type or an object for the floor's gallery.</summary>
public sealed record FloorBuiltIn(string Name, string Resource, TableShape Shape, bool IsTableType = false);

/// <summary>
/// The pictures that ship with the till: the three table types every floor starts with and the
/// gallery of objects (plant, sofa, bar…). A built-in picture is kept in the floor's folder like any
/// other, and an object drawn with it is named by it.
/// </summary>
public static class FloorBuiltIns
{
    /// <summary>Set once the built-in table types were put in, so one deleted stays deleted.</summary>
    public const string InstalledKey = "floor.builtin_types";

    private const string Prefix = "ZalmeVex.Till.Floor.Pictures.";

    /// <summary>Every built-in picture: table types first.</summary>
    public static IReadOnlyList<FloorBuiltIn> Entries { get; } =
    [
        new("Квадратна за 4", Prefix + "table-square.png", TableShape.Square, true),
        new("Тркалезна за 4", Prefix + "table-round.png", TableShape.Round, true),
        new("Овална за 8", Prefix + "table-oval.png", TableShape.Oval, true),
        new("Цвеќе", Prefix + "plant.png", TableShape.Round),
        new("Софа", Prefix + "sofa.png", TableShape.Square),
        new("Шанк", Prefix + "bar.png", TableShape.Square),
        new("Пијано", Prefix + "piano.png", TableShape.Square),
        new("Врата", Prefix + "door.png", TableShape.Square),
        new("Скали", Prefix + "stairs.png", TableShape.Square),
        new("Тоалет", Prefix + "wc.png", TableShape.Square),
    ];

    /// <summary>The gallery of objects.</summary>
    public static IReadOnlyList<FloorBuiltIn> Objects { get; } = [.. Entries.Where(e => !e.IsTableType)];

    /// <summary>Whether the picture is in this build of the till.</summary>
    public static bool IsAvailable(FloorBuiltIn entry) =>
        typeof(FloorBuiltIns).Assembly.GetManifestResourceInfo(entry.Resource) is not null;

    /// <summary>The picture's PNG file.</summary>
    public static byte[] Bytes(FloorBuiltIn entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        using var stream = typeof(FloorBuiltIns).Assembly.GetManifestResourceStream(entry.Resource)
            ?? throw new InvalidOperationException($"„{entry.Name}“ не е вградена во оваа каса.");
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    /// <summary>Puts the picture into the floor's folder and gives it as taken in.</summary>
    public static ImportedPicture Install(FloorBuiltIn entry, FloorPictureFolder pictures)
    {
        ArgumentNullException.ThrowIfNull(pictures);
        var png = Bytes(entry);
        // A PNG's width and height are the big-endian numbers at bytes 16 and 20 of its header.
        var width = png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19];
        var height = png[20] << 24 | png[21] << 16 | png[22] << 8 | png[23];
        return pictures.Keep(png, width, height);
    }

    /// <summary>Puts the built-in table types in once, on a floor that has none yet.</summary>
    public static async Task InstallTableTypesAsync(IFloorPlanStore plan, ISettingsStore settings, FloorPictureFolder pictures)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(settings);
        if (await settings.GetBoolAsync(InstalledKey).ConfigureAwait(false)) return;
        if ((await plan.GetTypesAsync().ConfigureAwait(false)).Count == 0)
            foreach (var entry in Entries.Where(e => e.IsTableType && IsAvailable(e)))
                await plan.SaveTypeAsync(new TableType(Guid.Empty, entry.Name, entry.Shape,
                    Install(entry, pictures).FileName)).ConfigureAwait(false);
        await settings.SetAsync(InstalledKey, "1").ConfigureAwait(false);
    }

    /// <summary>What the editor calls an object: its words, its kind, or the built-in picture it shows.</summary>
    public static string ObjectName(FloorObject floorObject)
    {
        ArgumentNullException.ThrowIfNull(floorObject);
        return floorObject.Kind switch
        {
            FloorObjectKind.Label => string.IsNullOrWhiteSpace(floorObject.Text) ? "Натпис" : floorObject.Text!,
            FloorObjectKind.DeadSpace => "Мртов простор",
            FloorObjectKind.Shape => floorObject.Shape switch
            {
                TableShape.Round => "Круг",
                TableShape.Oval => "Овал",
                _ => "Правоаголник",
            },
            _ => Entries.FirstOrDefault(e => IsAvailable(e)
                && string.Equals(floorObject.ImageFile, FloorPictureFolder.NameOf(Bytes(e), ".png"), StringComparison.OrdinalIgnoreCase))?.Name
                ?? "Слика",
        };
    }
}
