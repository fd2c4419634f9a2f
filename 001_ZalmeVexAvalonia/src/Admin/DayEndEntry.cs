/*
 * Opens the day-end dialog for the current services and user from the admin entry "dayEnd".
 */
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;

namespace ZalmeVex.Avalonia.Admin;

public static class DayEndEntry
{
    [AdminEntry("dayEnd")]
    public static System.Threading.Tasks.Task OpenAsync(AdminContext context)
        => DialogLayer.Current.ShowAsync(new DayEndDialog(context.Services, context.User));
}
