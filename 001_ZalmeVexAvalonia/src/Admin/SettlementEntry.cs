/*
 * Registers the "settlement" admin entry, which opens the cash settlement page as a dialog with
 * the context's services and user.
 */
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;

namespace ZalmeVex.Avalonia.Admin;

public static class SettlementEntry
{
    [AdminEntry("settlement")]
    public static Task OpenAsync(AdminContext context) =>
        DialogLayer.Current.ShowAsync<string>(new CashSettlementPage(context.Services, context.User));
}
