using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>Opens the general settings page from the System tab.</summary>
public static class GeneralEntry
{
    [AdminEntry("general")]
    public static Task OpenAsync(AdminContext context)
        => DialogLayer.Current.ShowAsync<string>(new GeneralPage(context.Services, context.Dialogs));
}
