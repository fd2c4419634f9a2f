/*
 * Registers the "staff" admin entry, which opens the staff page as a dialog for the given context.
 */
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;

namespace ZalmeVex.Avalonia.Admin;

public static class StaffEntryPoint
{
    [AdminEntry("staff")]
    public static Task OpenAsync(AdminContext context) => DialogLayer.Current.ShowAsync<string>(new StaffPage(context));
}
