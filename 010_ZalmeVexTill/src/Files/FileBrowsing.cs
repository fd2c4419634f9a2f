namespace ZalmeVex.Till;

/// <summary>A place the file chooser offers: a folder of the till or a USB stick (then its folder
/// is known only once it is opened).</summary>
public sealed record FilePlace(string Title, string? Path, UsbStick? Stick = null);

/// <summary>A file or folder as the file chooser lists it.</summary>
public sealed record FileEntry(string Name, string Path, bool IsFolder, long Size, DateTime Modified);

/// <summary>
/// The till's own file chooser without its looks: which files a kind takes, a folder's list,
/// the way back up and the name a file is saved under.
/// </summary>
public static class FileBrowsing
{
    /// <summary>The most entries a folder lists.</summary>
    public const int MaxEntries = 1000;

    /// <summary>The pictures the till can read.</summary>
    public static readonly string[] Pictures = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp"];

    /// <summary>The database's backup copies, plain or packed.</summary>
    public static readonly string[] Backups = [".db", ".gz"];

    public static readonly string[] Csv = [".csv"];

    /// <summary>
    /// The folders (by name) and then the files (newest first) of <paramref name="folder"/> that
    /// end in one of <paramref name="extensions"/> (none: every file), hidden ones left out; only
    /// the folders when <paramref name="foldersOnly"/>. At most <see cref="MaxEntries"/>.
    /// </summary>
    public static IReadOnlyList<FileEntry> List(string folder, string[] extensions, bool foldersOnly)
    {
        try
        {
            var directory = new DirectoryInfo(folder);
            var folders = directory.EnumerateDirectories()
                .Where(d => !Hidden(d))
                .OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(d => new FileEntry(d.Name, d.FullName, true, 0, d.LastWriteTime));
            var files = foldersOnly ? [] : directory.EnumerateFiles()
                .Where(f => !Hidden(f) && (extensions.Length == 0
                    || extensions.Any(x => f.Name.EndsWith(x, StringComparison.OrdinalIgnoreCase))))
                .OrderByDescending(f => f.LastWriteTime)
                .Select(f => new FileEntry(f.Name, f.FullName, false, f.Length, f.LastWriteTime));
            return [.. folders.Concat(files).Take(MaxEntries)];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            throw new InvalidOperationException("Папката не може да се прочита: " + ex.Message, ex);
        }
    }

    /// <summary>Where the chooser stands: the place's title and the folders below its root ("USB › Слики › стари").</summary>
    public static string Trail(string title, string root, string folder)
    {
        var below = Path.GetRelativePath(root, folder);
        if (below == "." || below.StartsWith("..", StringComparison.Ordinal)) return title.Length > 0 ? title : folder;
        var parts = below.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return string.Join(" › ", (title.Length > 0 ? [title] : Array.Empty<string>()).Concat(parts));
    }

    /// <summary>The folder above <paramref name="folder"/>, or null at <paramref name="root"/> and above it.</summary>
    public static string? Up(string folder, string root)
    {
        var here = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
        var top = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        if (string.Equals(here, top, StringComparison.Ordinal)
            || !here.StartsWith(top + Path.DirectorySeparatorChar, StringComparison.Ordinal)) return null;
        return Path.GetDirectoryName(here);
    }

    /// <summary>
    /// The file name typed for a save, with <paramref name="extension"/> added when it is missing;
    /// or null and why it cannot be used.
    /// </summary>
    public static (string? Name, string? Error) SaveName(string? text, string extension)
    {
        var name = (text ?? string.Empty).Trim();
        if (name.Length == 0) return (null, "Внесете име на датотеката.");
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.IndexOfAny(['/', '\\', ':', '*', '?', '"', '<', '>', '|']) >= 0)
            return (null, "Името не смее да содржи / \\ : * ? \" < > |.");
        if (name is "." or "..") return (null, "Тоа не е име на датотека.");
        if (extension.Length > 0 && !name.EndsWith(extension, StringComparison.OrdinalIgnoreCase)) name += extension;
        return (name, null);
    }

    private static bool Hidden(FileSystemInfo info) =>
        info.Name.StartsWith('.') || info.Attributes.HasFlag(FileAttributes.Hidden) || info.Attributes.HasFlag(FileAttributes.System);
}
