using Avalonia.Media.Imaging;

namespace ZalmeVex.Avalonia.Controls;

/// <summary>
/// Puts photos of the goods on screen.
/// </summary>
/// <remarks>
/// A name is looked for exactly once. Most products have no picture, and asking the disc a second
/// time for the same answer would slow every list down.
/// </remarks>
public sealed class ImageStore
{
    private string _folder;
    private readonly System.Collections.Generic.Dictionary<string, Bitmap?> _loaded = [];

    /// <param name="folder">Where the files are.</param>
    public ImageStore(string folder)
    {
        _folder = folder;
    }

    /// <summary>The picture taken of the good itself, if there is one.</summary>
    public Bitmap? ForProduct(long productId) => Load($"product-{productId}", ".png");

    /// <summary>The group's picture, kept as its id with a .png extension.</summary>
    public Bitmap? ForGroup(long groupId) => Load($"group-{groupId}");

    /// <summary>Loads a picture by the name it has in the folder already.</summary>
    public Bitmap? File(string fileName) => string.IsNullOrWhiteSpace(fileName) ? null : Load(fileName, string.Empty);

    /// <summary>Disposes the loaded bitmaps and forgets them — for when the operator has changed them.</summary>
    public void Clear()
    {
        // Null entries stand for missing files and have nothing to dispose.
        foreach (Bitmap? bitmap in _loaded.Values)
        {
            bitmap?.Dispose();
        }

        // Bitmaps handed out before this call are disposed here, so callers must not keep drawing
        // them afterwards.
        _loaded.Clear();
    }

    private Bitmap? Load(string name, string extension = ".png")
    {
        // A cached null counts as a hit, so a missing or unreadable file is never looked for again
        // until Clear.
        if (_loaded.TryGetValue(name, out Bitmap? bitmap))
        {
            return bitmap;
        }

        bitmap = null;
        // ForProduct(7) looks for "product-7.png" in the folder; File passes an empty extension,
        // so its name is used exactly as given.
        string path = System.IO.Path.Combine(_folder, name + extension);
        try
        {
            if (System.IO.File.Exists(path))
            {
                bitmap = new Bitmap(path);
            }
        }
        // Not a readable file is not a reason to refuse to sell an item: the tile simply has no
        // photograph.
        catch (System.Exception ex) when (ex is System.IO.IOException
            || ex is System.UnauthorizedAccessException
            || ex is System.ArgumentException
            || ex is System.InvalidOperationException)
        {
            bitmap = null;
        }

        // Stores null as well as a bitmap, which is what keeps the disc from being asked twice for
        // the same name.
        _loaded[name] = bitmap;
        return bitmap;
    }
}
