/*
 * Opens the ERP page with the full admin context for the "erp" admin entry.
 */
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;

namespace ZalmeVex.Avalonia.Admin;

public static class ErpEntry
{
    [AdminEntry("erp")]
    public static System.Threading.Tasks.Task OpenAsync(AdminContext context)
        => DialogLayer.Current.ShowAsync(new ErpPage(context));
}
