using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Till;
using Serilog;

namespace ZalmeVex.Avalonia;

/// <summary>
/// "Choose a file" for the till: either the system picker or the till's own drawn list of
/// its folders and the USB sticks, shown in its dialog layer atop the kiosk screen.
///
/// Both return one answer shape, <see cref="FileChoice"/>: the chosen paths, and for the own
/// list the <see cref="UsbSticks"/> that must stay mounted while those paths are in use.
/// </summary>
public static class FileChooser
{
    /// <summary>
    /// Which picker the till uses — null, the default, decides by the operating system and
    /// the <c>ZALMEVEX_OWN_PICKER</c> variable.
    /// </summary>
    internal static bool? UseOwn { get; set; }

    /// <summary>The own list on Linux, or wherever <c>ZALMEVEX_OWN_PICKER=1</c> asks for it.</summary>
    public static bool UsesOwn => UseOwn
        ?? (OperatingSystem.IsLinux() || Environment.GetEnvironmentVariable("ZALMEVEX_OWN_PICKER") == "1");

    /// <summary>Which sticks are there — the till's scan — or a seam over a runner. Null: a real scan.</summary>
    internal static Func<UsbSticks>? Sticks { get; set; }

    /// <summary>Replaces the folder narrowing of <see cref="PlacesFor"/> when set.</summary>
    internal static Func<IReadOnlyList<FilePlace>, IReadOnlyList<FilePlace>>? PlacesOverride { get; set; }

    /// <summary>Asks for one file to open.</summary>
    public static Task<FileChoice?> OpenFileAsync(string title, FileKind kind, IReadOnlyList<FilePlace>? places = null) =>
        ChooseAsync(new FileChooserRequest(FileChooserMode.Open, title, kind, false, null, places));

    /// <summary>Asks for one or more files to open.</summary>
    public static Task<FileChoice?> OpenFilesAsync(string title, FileKind kind, IReadOnlyList<FilePlace>? places = null) =>
        ChooseAsync(new FileChooserRequest(FileChooserMode.Open, title, kind, true, null, places));

    /// <summary>Asks for a folder.</summary>
    public static Task<FileChoice?> PickFolderAsync(string title, IReadOnlyList<FilePlace>? places = null) =>
        ChooseAsync(new FileChooserRequest(FileChooserMode.Folder, title, FileKind.Folders, false, null, places));

    /// <summary>Asks where to save a file, suggesting a name.</summary>
    public static Task<FileChoice?> SaveFileAsync(string title, string suggestedName, FileKind kind, IReadOnlyList<FilePlace>? places = null) =>
        ChooseAsync(new FileChooserRequest(FileChooserMode.Save, title, kind, false, suggestedName, places));

    /// <summary>The till's picture folder, for choosers that pick images.</summary>
    public static IReadOnlyList<FilePlace> PicturePlaces => [Folder("Слики на касата", Data.AppPaths.ImagesFolder)];

    /// <summary>One own-list folder — the shape every caller says it in.</summary>
    public static FilePlace Folder(string title, string path) => new(title, path);

    /// <summary>
    /// Runs <paramref name="work"/>; a failure is logged and told to the user instead of
    /// escaping to the caller.
    /// </summary>
    public static async Task SafelyAsync(string what, Func<Task> work)
    {
        ArgumentNullException.ThrowIfNull(work);
        try
        {
            await work();
        }
        catch (Exception error)
        {
            Log.Error(error, "{What} failed", what);
            await SayAsync($"{what} не успеа: {error.Message}");
        }
    }

    private static async Task<FileChoice?> ChooseAsync(FileChooserRequest request)
    {
        try
        {
            // Any exception from either picker ends here, so callers only ever see a choice or
            // null, never a throw.
            return UsesOwn ? await OwnAsync(request) : await SystemAsync(request);
        }
        catch (Exception error)
        {
            Log.Error(error, "The file picker failed ({Mode})", request.Mode);
            await SayAsync($"Изборот на датотека не успеа: {error.Message}");
            return null;
        }
    }

    /// <summary>The till's own list — its drawn dialog, in this process, atop the kiosk screen.</summary>
    private static async Task<FileChoice?> OwnAsync(FileChooserRequest request)
    {
        // Without a dialog layer the own list can't be drawn, so this returns null before any
        // sticks are scanned or mounted.
        var dialogs = DialogLayer.Current;
        if (dialogs is null) return null;

        // The sticks are taken once per request and travel with the dialog, so every exit below
        // must either release them or hand them to the caller inside the FileChoice.
        var sticks = Sticks?.Invoke() ?? new UsbSticks();
        var places = PlacesFor(request.Places ?? []);

        string[] chosen;
        try
        {
            chosen = await dialogs.ShowAsync(new FileChooserDialog(request, sticks, places));
        }
        catch
        {
            // A dialog that fails must still hand back what was mounted.
            await ReleaseAsync(sticks);
            // The release runs first and the original exception is then rethrown unchanged, so
            // ChooseAsync logs the dialog's failure and not a release error.
            throw;
        }
        // A null array and an empty one both mean the user backed out, and both lead to the same
        // release.
        if (chosen is not { Length: > 0 })
        {
            // Nothing chosen: nothing will use the sticks, so release them here.
            await ReleaseAsync(sticks);
            return null;
        }

        // The caller now owns the sticks and must release them once it is done with the paths, or
        // they stay mounted.
        return new FileChoice(chosen, sticks);
    }

    /// <summary>
    /// <paramref name="wanted"/> narrowed to the places that exist, with the user's home
    /// folder appended when the till isn't running as a kiosk.
    /// </summary>
    internal static IReadOnlyList<FilePlace> PlacesFor(IReadOnlyList<FilePlace> wanted)
    {
        if (PlacesOverride is not null) return PlacesOverride(wanted);

        // Places whose folders are missing are dropped, so an unplugged stick or a deleted folder
        // never shows up as an empty entry.
        var places = wanted.Where(p => p.Path is not null && Directory.Exists(p.Path)).ToList();

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Home is added only outside kiosk mode, only when the path resolves to a real folder, and
        // only when a wanted place doesn't already list it by the exact same string.
        if (!TillExit.IsKiosk
            && home.Length > 0
            && Directory.Exists(home)
            && places.All(p => p.Path != home))
            places.Add(Folder("Домашна папка", home));

        return places;
    }

    /// <summary>Hand a package's sticks back; say how it went only when a mount actually left.</summary>
    internal static async Task ReleaseAsync(UsbSticks sticks)
    {
        try
        {
            // Weigh what was mounted before releasing it.
            var tookMounts = sticks.MountedHere.Count > 0;
            // The mounted count is read before the release because the release is expected to
            // empty it; reading it afterwards would never show the toast.
            if (await sticks.ReleaseAsync() is { } problem)
            {
                // A stick that could not be unmounted: the user must learn why.
                Log.Warning("USB unmount: {Problem}", problem);
                await SayAsync(problem);
                // After a problem has been shown, the "can be removed" toast is skipped so the
                // user never sees both messages.
                return;
            }

            if (tookMounts)
                MainWindow.Current?.Toast("USB-то може да се извади.");
        }
        catch (Exception error)
        {
            // A failed release is only logged, because it may already be running on a path that is
            // rethrowing or returning, and a second exception would hide that outcome.
            Log.Error(error, "USB unmount failed");
        }
    }

    /// <summary>The operating system's picker, through the main window's storage provider.</summary>
    private static async Task<FileChoice?> SystemAsync(FileChooserRequest request)
    {
        var storage = TopLevel.GetTopLevel(MainWindow.Current)?.StorageProvider;
        if (storage is null) return null;

        List<FilePickerFileType>? types = null;
        // With no extensions, types stays null and the system picker shows no filter at all, not
        // just an "all files" entry.
        if (request.Kind.Extensions.Count != 0)
        {
            types = new List<FilePickerFileType>
            {
                new FilePickerFileType(request.Kind.Name)
                {
                    // Extensions are assumed to carry their dot: ".csv" becomes "*.csv".
                    Patterns = request.Kind.Extensions.Select(x => "*" + x).ToList(),
                },
                new FilePickerFileType("Сите датотеки") { Patterns = new[] { "*.*" } },
            };
        }

        IEnumerable<string?> paths;
        switch (request.Mode)
        {
            // A mode the platform can't serve reaches the default case and yields null, just as a
            // cancel would.
            case FileChooserMode.Folder when storage.CanPickFolder:
                var folders = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = request.Title });
                paths = folders.Select(f => f.TryGetLocalPath());
                break;

            case FileChooserMode.Save when storage.CanSave:
                var saved = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = request.Title,
                    SuggestedFileName = request.SuggestedName,
                    DefaultExtension = request.Kind.Extensions.FirstOrDefault()?.TrimStart('.'),
                    FileTypeChoices = types?.Take(1).ToList(),
                });
                paths = saved is null ? Array.Empty<string?>() : new[] { saved.TryGetLocalPath() };
                break;

            case FileChooserMode.Open when storage.CanOpen:
                var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = request.Title,
                    AllowMultiple = request.Multiple,
                    FileTypeFilter = types,
                });
                paths = files.Select(f => f.TryGetLocalPath());
                break;

            default:
                return null;
        }

        // Items without a local path, such as non-file storage, come back null or empty and are
        // dropped; if nothing is left, the result is null.
        var chosen = paths.OfType<string>().Where(p => p.Length > 0).ToList();
        return chosen.Count == 0 ? null : new FileChoice(chosen, null);
    }

    /// <summary>Say something to the user through the dialog layer, when there is one.</summary>
    private static async Task SayAsync(string message)
    {
        try
        {
            var dialogs = DialogLayer.Current;
            // With no dialog layer the message is silently skipped, but the failure was already
            // logged by the caller.
            if (dialogs is not null) await dialogs.ShowAsync(new MessageDialog(message));
        }
        catch (Exception error)
        {
            Log.Error(error, "Could not show {Message}", message);
        }
    }
}
