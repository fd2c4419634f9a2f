using Avalonia;
using Avalonia.Media.Imaging;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>
/// A product button's picture from any picture file the till can read: a PNG no larger than
/// <see cref="Side"/> pixels either way, its proportions kept.
/// </summary>
public static class ProductsPictureMaker
{
    /// <summary>The longest side of a button picture, in pixels.</summary>
    public const int Side = 256;

    public static byte[] FromFile(string path) => FromBytes(File.ReadAllBytes(path));

    /// <summary>The picture as a button's PNG; throws when the bytes are not a picture.</summary>
    public static byte[] FromBytes(byte[] source)
    {
        using var input = new MemoryStream(source);
        using var picture = new Bitmap(input);
        PixelSize size = picture.PixelSize;
        double scale = Math.Min(1.0, (double)Side / Math.Max(size.Width, size.Height));
        var fitted = new PixelSize(Math.Max(1, (int)Math.Round(size.Width * scale)), Math.Max(1, (int)Math.Round(size.Height * scale)));
        using var button = picture.CreateScaledBitmap(fitted, BitmapInterpolationMode.HighQuality);
        using var output = new MemoryStream();
        button.Save(output);
        return output.ToArray();
    }
}
