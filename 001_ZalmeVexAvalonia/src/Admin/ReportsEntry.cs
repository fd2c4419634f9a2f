using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>Mount the reports hub from the admin menu.</summary>
public static class ReportsEntry
{
    /// <summary>
    /// The key "reports" links this method to its admin menu entry.
    /// </summary>
    [AdminEntry("reports")]
    public static Task OpenAsync(AdminContext context)
    {
        // Fails fast on a null context before any dialog is shown.
        ArgumentNullException.ThrowIfNull(context);
        return DialogLayer.Current.ShowAsync<string>(new ReportsPage(context.Services));
    }
}
