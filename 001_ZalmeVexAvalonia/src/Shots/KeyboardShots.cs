using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;

namespace ZalmeVex.Avalonia.Shots;

/// <summary>The text dialog with the on-screen keyboard open: the dialog is opened, the keyboard
/// is shown for its text box and framed, and the dialog is closed again.</summary>
public sealed class KeyboardShots : IShotSequence
{
    /// <summary>
    /// Runs early, before the mode shots (6).
    /// </summary>
    public int Order => 5;

    public async Task RunAsync(MainWindow window, string folder)
    {
        var dialog = new TextDialog("Нова маса", "Име на новата маса", "Тераса", 40, false);
        var asking = window.Dialogs.ShowAsync<string?>(dialog);
        await Task.Delay(400);
        // The keyboard is shown only when the dialog has a text box; otherwise the shot is taken
        // without it.
        if (dialog.GetVisualDescendants().OfType<TextBox>().FirstOrDefault() is { } box)
            window.ShowKeyboard(box);
        await Task.Delay(500);
        window.SaveShot(folder, "avalonia-5-keyboard");
        // Hidden before Escape so the keyboard does not stay over the next run.
        window.HideKeyboard();
        window.Dialogs.OnKey(Key.Escape);
        await asking;
    }
}
