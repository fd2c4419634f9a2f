namespace ZalmeVex.Avalonia.Admin;

using global::Avalonia.Media.Imaging;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using SkiaSharp;

/// <summary>
/// The picture the till puts behind its sign-in screen.
///
/// The bytes live in the settings, because tills share a settings
/// database across machines: one mounted once is on every till after the
/// next read. While the setting is empty, a picture file in the branding
/// folder is read instead.
/// </summary>
internal static class GeneralLoginPicture
{
    private static readonly string[] Names =
    {
        "login.png", "login.jpg", "login.jpeg", "login.bmp"
    };

    /// <summary>Enough for a screen.</summary>
    private const int MaxWidth = 5760;
    private const int MaxHeight = 3240;
    private const long MaxBytes = 8 * 1024 * 1024;

    /// <summary>The picture for this install, and none when there is not one.</summary>
    public static async Task<Bitmap?> ReadAsync(ISettingsStore settings)
    {
        try
        {
            // An empty setting means no picture was stored or it was removed, so the branding
            // folder is searched next.
            string stored = await settings.GetAsync("branding.login_picture");
            if (stored is { Length: > 0 })
            {
                using MemoryStream memory = new(Convert.FromBase64String(stored));
                // Decoded at 500 pixels wide, whatever size was stored, which keeps the memory
                // used by the sign-in screen small.
                return Bitmap.DecodeToWidth(memory, 500, BitmapInterpolationMode.HighQuality);
            }
            // The first name in this order that exists wins, so a login.png hides a login.jpg
            // beside it.
            foreach (string name in Names)
            {
                string path = Path.Combine(AppPaths.BrandingFolder, name);
                if (File.Exists(path))
                {
                    await using FileStream stream = File.OpenRead(path);
                    return Bitmap.DecodeToWidth(stream, 500, BitmapInterpolationMode.HighQuality);
                }
            }
        }
        catch (Exception reading) when (reading is FormatException or ArgumentException
            or IOException or InvalidOperationException or NotSupportedException)
        {
            // A stored value that is not Base64, or a file that is not a picture, shows no picture
            // instead of stopping the sign-in screen.
            return null;
        }
        return null;
    }

    /// <summary>Whether there is a picture to restore afterwards.</summary>
    public static async Task<bool> HasAsync(ISettingsStore settings) =>
        !string.IsNullOrEmpty(await settings.GetAsync("branding.login_picture"))
        || Names.Any(name => File.Exists(Path.Combine(AppPaths.BrandingFolder, name)));

    /// <summary>
    /// Takes a picture the administrator picked, makes it fit a screen and puts
    /// it on the till — into the settings every till reads.
    /// </summary>
    public static async Task SaveAsync(ISettingsStore settings, Stream source)
    {
        using MemoryStream memory = new();
        await source.CopyToAsync(memory);
        memory.Position = 0;
        using SKBitmap decoded = SKBitmap.Decode(memory)
            ?? throw new InvalidOperationException("Датотеката не е слика што касата може да ја прочита.");

        // The smaller of the two ratios keeps the aspect, and the outer 1.0 never enlarges. A
        // 11520×4000 picture gets min(0.5, 0.81) = 0.5 and becomes 5760×2000.
        double fit = Math.Min(1.0, Math.Min(MaxWidth / (double)decoded.Width,
            MaxHeight / (double)decoded.Height));
        // At least one pixel each way, so a very thin picture still makes a bitmap that can be
        // drawn.
        int width = Math.Max(1, (int)Math.Round(decoded.Width * fit));
        int height = Math.Max(1, (int)Math.Round(decoded.Height * fit));

        // Painted onto black: a transparent picture would show the window color.
        using SKBitmap kept = new(new SKImageInfo(width, height,
            SKColorType.Rgba8888, SKAlphaType.Opaque));
        using (SKCanvas canvas = new(kept))
        {
            canvas.Clear(SKColors.Black);
            using SKImage image = SKImage.FromBitmap(decoded);
            canvas.DrawImage(image, new SKRect(0, 0, width, height),
                new SKSamplingOptions(SKCubicResampler.Mitchell));
        }

        // The quality is lowered step by step until the picture fits.
        byte[] bytes = [];
        // If even quality 50 is over MaxBytes, the quality-50 bytes are still the ones stored.
        foreach (int quality in new[] { 90, 82, 74, 66, 58, 50 })
        {
            using SKData data = kept.Encode(SKEncodedImageFormat.Jpeg, quality);
            bytes = data.ToArray();
            if (bytes.Length <= MaxBytes)
            {
                break;
            }
        }
        await settings.SetAsync("branding.login_picture",
            Convert.ToBase64String(bytes));
    }

    /// <summary>Back to no picture behind the sign-in screen.</summary>
    public static async Task RemoveAsync(ISettingsStore settings)
    {
        // The setting is emptied first, so the picture is gone from every till even when a
        // branding file below cannot be deleted.
        await settings.SetAsync("branding.login_picture", string.Empty);
        foreach (string name in Names)
        {
            // A file that cannot be deleted is left in place. Because the setting is empty,
            // ReadAsync will show that file again.
            try { File.Delete(Path.Combine(AppPaths.BrandingFolder, name)); }
            catch (Exception deleting) when (deleting is IOException or UnauthorizedAccessException) { }
        }
    }
}
