/*
 * Defines the data passed to and from the file chooser. FileKind names a filter and its
 * extensions, FileChooserRequest bundles one picker request, and FileChoice returns the chosen
 * paths. FileChoice can also hold the USB sticks to release when it is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia;

public sealed record FileKind(string Name, IReadOnlyList<string> Extensions)
{
    public static readonly FileKind Pictures = new("Слики", FileBrowsing.Pictures);

    public static readonly FileKind StillPictures =
        new("Слики", new[] { ".png", ".jpg", ".jpeg", ".bmp" });

    public static readonly FileKind Backups = new("Резервни копии", FileBrowsing.Backups);
    public static readonly FileKind Csv = new("CSV", FileBrowsing.Csv);

    public static readonly FileKind Folders = new("Папки", Array.Empty<string>());

    /// <summary>
    /// Folders, with no extensions, is never pictures; otherwise every extension must appear in
    /// FileBrowsing.Pictures, ignoring case.
    /// </summary>
    public bool IsPictures => Extensions.Count > 0 && Extensions.All(
        static x => FileBrowsing.Pictures.Contains(x, StringComparer.OrdinalIgnoreCase));
}

public sealed record FileChooserRequest(
    FileChooserMode Mode,
    string Title,
    FileKind Kind,
    bool Multiple = false,
    string SuggestedName = null,
    IReadOnlyList<FilePlace> Places = null);

public sealed class FileChoice : IAsyncDisposable
{
    private UsbSticks _sticks;

    internal FileChoice(IReadOnlyList<string> paths, UsbSticks sticks)
    {
        Paths = paths;
        _sticks = sticks;
    }

    public IReadOnlyList<string> Paths { get; }

    /// <summary>
    /// Throws on an empty list; FileChooser only builds a FileChoice with at least one path.
    /// </summary>
    public string Path => Paths[0];

    public async ValueTask DisposeAsync()
    {
        // The atomic swap to null makes the sticks be released at most once, even on repeated or
        // concurrent disposal.
        var held = Interlocked.Exchange(ref _sticks, null);
        if (held != null)
            await FileChooser.ReleaseAsync(held);
    }
}
