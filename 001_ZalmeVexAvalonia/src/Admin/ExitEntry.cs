using Avalonia.Controls.ApplicationLifetimes;
using ZalmeVex.Avalonia.Screens;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>
/// „Излез од програмата“ in the admin footer: once confirmed, the main window closes, the same
/// way out as the login's „Излез“.
/// </summary>
public static class ExitEntry
{
    [AdminEntry("exit")]
    public static async Task OpenAsync(AdminContext context)
    {
        if (!await context.Dialogs.AskAsync(null!, "Да се излезе од програмата?", "Излез", danger: true))
            return;
        (global::Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.Close();
    }
}
