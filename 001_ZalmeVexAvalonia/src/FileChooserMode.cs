/*
 * Selects how a file chooser opens: pick a file, a folder, or a save location.
 */
namespace ZalmeVex.Avalonia;

public enum FileChooserMode
{
    Open = 0,
    Folder = 1,
    Save = 2,
}
