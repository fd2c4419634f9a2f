using System.Security.Cryptography;

namespace ZalmeVex.Till;

/// <summary>A picture decoded for the floor: its size, whether it has see-through parts, and the
/// picture drawn at another size and encoded.</summary>
public interface IFloorPictureSource
{
    int Width { get; }
    int Height { get; }
    bool HasAlpha { get; }

    /// <summary>The picture at <paramref name="width"/> × <paramref name="height"/>, as PNG or as JPEG of <paramref name="quality"/>.</summary>
    byte[] Encode(int width, int height, bool png, long quality);
}

/// <summary>A picture taken into the floor's folder: its file name there and its size in pixels.</summary>
public sealed record ImportedPicture(string FileName, int Width, int Height);

/// <summary>
/// The folder of the floor's pictures (rooms, table types, objects). A picture taken in is
/// scaled down to what the floor needs, kept as PNG where it has see-through parts and as JPEG
/// otherwise, and named by its content (as the floor's backup on Stratus checks it), so the same picture taken twice is one file. How a
/// picture is decoded is left to the screen's drawing library.
/// </summary>
public abstract class FloorPictureFolder
{
    /// <summary>The largest file taken in.</summary>
    public const int MaxBytes = 30 * 1024 * 1024;

    /// <summary>The longest side of a table's or object's picture.</summary>
    public const int TableSide = 600;

    /// <summary>The longest side of a room's picture.</summary>
    public const int RoomSide = 2400;

    protected FloorPictureFolder(string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        Folder = folder;
    }

    /// <summary>Where the pictures are kept.</summary>
    public string Folder { get; }

    /// <summary>Reads the file's bytes as a picture; throws <see cref="InvalidOperationException"/> when it is none.</summary>
    protected abstract IFloorPictureSource Decode(byte[] raw);

    /// <summary>Takes in the picture of a table type or an object.</summary>
    public ImportedPicture ImportTable(byte[] raw) => Import(raw, TableSide);

    /// <summary>Takes in the picture of a room.</summary>
    public ImportedPicture ImportRoom(byte[] raw) => Import(raw, RoomSide);

    /// <summary>A picture's file name: the hex of its SHA-256, as Stratus checks it on a restore.</summary>
    public static string NameOf(byte[] bytes, string extension) => Convert.ToHexStringLower(SHA256.HashData(bytes)) + extension;

    private ImportedPicture Import(byte[] raw, int side)
    {
        ArgumentNullException.ThrowIfNull(raw);
        if (raw.Length == 0) throw new InvalidOperationException("Датотеката е празна.");
        if (raw.Length > MaxBytes) throw new InvalidOperationException("Сликата е преголема (најмногу 30 MB).");
        var source = Decode(raw);
        try
        {
            var scale = Math.Min(1d, (double)side / Math.Max(source.Width, source.Height));
            var width = Math.Max(1, (int)Math.Round(source.Width * scale));
            var height = Math.Max(1, (int)Math.Round(source.Height * scale));
            var bytes = source.Encode(width, height, source.HasAlpha, 85);
            try
            {
                return Keep(bytes, width, height, source.HasAlpha ? ".png" : ".jpg");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new InvalidOperationException("Сликата не може да се зачува: " + ex.Message, ex);
            }
        }
        finally
        {
            (source as IDisposable)?.Dispose();
        }
    }

    /// <summary>Writes an encoded picture under its own name, unless it is there already (also the built-in ones).</summary>
    internal ImportedPicture Keep(byte[] bytes, int width, int height, string extension = ".png")
    {
        var fileName = NameOf(bytes, extension);
        Directory.CreateDirectory(Folder);
        var path = Path.Combine(Folder, fileName);
        if (!File.Exists(path)) File.WriteAllBytes(path, bytes);
        return new ImportedPicture(fileName, width, height);
    }
}
