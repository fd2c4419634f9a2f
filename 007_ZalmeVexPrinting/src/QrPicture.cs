using System.Drawing;

namespace ZalmeVex.Printing;

/// <summary>A QR code as a black-on-white picture for a Windows printer.</summary>
public static class QrPicture
{
    /// <summary>The code of <paramref name="text"/>, <paramref name="pixelsPerModule"/> pixels a
    /// module; null when no code can be made or the platform has no GDI+.</summary>
    public static Image? Render(string text, int pixelsPerModule)
    {
        var modules = QrCode.Modules(text);
        if (modules is null)
            return null;
        try
        {
            var scale = Math.Max(1, pixelsPerModule);
            var size = modules.GetLength(0);
            var picture = new Bitmap(size * scale, size * scale);
            using var graphics = Graphics.FromImage(picture);
            graphics.Clear(Color.White);
            for (var y = 0; y < size; y++)
                for (var x = 0; x < size; x++)
                    if (modules[y, x])
                        graphics.FillRectangle(Brushes.Black, x * scale, y * scale, scale, scale);
            return picture;
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException or TypeInitializationException)
        {
            return null;
        }
    }
}
