using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>Opens the tables page (sections, tables and the floor plan) from the floor and staff tab.</summary>
public static class FloorSetupEntry
{
    [AdminEntry("tables")]
    public static Task OpenAsync(AdminContext context)
        => DialogLayer.Current.ShowAsync<string>(new FloorSetupPage(context.Services, context.User));
}
