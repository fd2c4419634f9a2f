using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>Opens the page of paired phones, tablets, screens and scanners.</summary>
public static class PhonesEntry
{
    [AdminEntry("phones")]
    public static Task OpenAsync(AdminContext context) => DialogLayer.Current.ShowAsync<string>(new PhonesPage(context));
}
