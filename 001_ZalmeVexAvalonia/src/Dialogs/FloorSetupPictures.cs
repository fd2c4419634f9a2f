using System.IO;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ZalmeVex.Till;
using SkiaSharp;

namespace ZalmeVex.Avalonia.Dialogs;

/// <summary>The pictures of the floor screen, read from the shop's folder and turned into
/// <see cref="Bitmap"/>s, and decoded with <c>SkiaSharp</c> for the base's scaling. Loaded
/// pictures are kept until the object is disposed; a missing or unreadable picture is
/// <c>null</c>.</summary>
public sealed class FloorSetupPictures : FloorPictureFolder, IDisposable
{
    /// <summary>
    /// Keyed without regard to case, so two spellings of one file name share one entry; a failed
    /// load is stored as null and is not retried.
    /// </summary>
    private readonly Dictionary<string, Bitmap?> _loaded = new(StringComparer.OrdinalIgnoreCase);

    public FloorSetupPictures(string folder) : base(folder) {}

    public Bitmap? Get(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return null;
        // A cached null is returned as well, so a picture added to the folder after a failed try
        // stays missing until disposal.
        if (_loaded.TryGetValue(fileName, out var known)) return known;

        Bitmap? bitmap = null;
        // A bare file name, so nothing outside the folder is read.
        string path = Path.Combine(Folder, Path.GetFileName(fileName));
        try
        {
            // The file is read whole into memory, so the bitmap holds no open handle on the file.
            if (File.Exists(path))
                using (var stream = new MemoryStream(File.ReadAllBytes(path)))
                    bitmap = new Bitmap(stream);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or InvalidOperationException) { bitmap = null; }
        // Each returned bitmap is owned here and disposed with this object; callers must not
        // dispose it.
        _loaded[fileName] = bitmap;
        return bitmap;
    }

    /// <summary>Decodes the raw file into a <see cref="SkiaPicture"/>.</summary>
    protected override IFloorPictureSource Decode(byte[] raw)
    {
        using var data = SKData.CreateCopy(raw);
        // A null codec means no decoder recognised the bytes.
        using var codec = SKCodec.Create(data)
            ?? throw new InvalidOperationException(
                "Датотеката не е слика што касата може да ја прочита.");
        var target = new SKImageInfo(codec.Info.Width, codec.Info.Height,
            SKColorType.Rgba8888, SKAlphaType.Premul);
        var source = new SKBitmap(target);
        // A truncated file still counts as decoded; its rows not present stay as the new bitmap
        // left them.
        var pixels = codec.GetPixels(target, source.GetPixels());
        if (pixels is not (SKCodecResult.Success or SKCodecResult.IncompleteInput)
            || target.Width <= 0 || target.Height <= 0)
        {
            // The bitmap would otherwise leak, since nothing else holds it yet.
            source.Dispose();
            throw new InvalidOperationException(
                "Датотеката не е слика што касата може да ја прочита.");
        }
        // The picture takes ownership of the bitmap and disposes it.
        return new SkiaPicture(source, codec.Info.AlphaType != SKAlphaType.Opaque);
    }

    public void Dispose()
    {
        // Entries may be null for pictures that failed to load.
        foreach (var loaded in _loaded.Values) loaded?.Dispose();
        _loaded.Clear();
    }

    /// <summary>What the base reads: the size, whether the picture has transparency, and the
    /// picture scaled to a given size.</summary>
    private sealed class SkiaPicture : IFloorPictureSource, IDisposable
    {
        private readonly SKBitmap _bitmap;
        private readonly bool _alpha;

        public SkiaPicture(SKBitmap source, bool hasAlpha)
        {
            _bitmap = source;
            _alpha = hasAlpha;
        }

        public int Width => _bitmap.Width;
        public int Height => _bitmap.Height;
        public bool HasAlpha => _alpha;

        /// <summary>Drawn into a surface of the given size, transparent for a PNG and white for
        /// a JPEG, which keeps no transparency, then encoded in that format.</summary>
        public byte[] Encode(int width, int height, bool png, long quality)
        {
            using var surface = SKSurface.Create(new SKImageInfo(width, height,
                SKColorType.Rgba8888, SKAlphaType.Premul))
                ?? throw new InvalidOperationException(
                    "Датотеката не е слика што касата може да ја прочита.");
            var canvas = surface.Canvas;
            // JPEG has no transparency, so a white ground keeps transparent areas from encoding as
            // black.
            canvas.Clear(png ? SKColors.Transparent : SKColors.White);
            using (var image = SKImage.FromBitmap(_bitmap))
            using (var paint = new SKPaint { IsAntialias = true })
                canvas.DrawImage(image, new SKRect(0, 0, width, height),
                    new SKSamplingOptions(SKCubicResampler.Mitchell), paint);
            canvas.Flush();
            using var snapshot = surface.Snapshot();
            // Quality applies only to JPEG; PNG always gets 100. For example, quality 85 gives a
            // JPEG at 85.
            using var data = snapshot.Encode(
                png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg,
                png ? 100 : (int)quality);
            return data.ToArray();
        }

        public void Dispose() => _bitmap.Dispose();
    }
}
