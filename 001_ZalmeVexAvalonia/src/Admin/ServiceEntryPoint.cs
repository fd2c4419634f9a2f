using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>Mount the service settings page from the admin menu.</summary>
public static class ServiceEntryPoint
{
    /// <summary>
    /// The key "service" links this method to its admin menu entry; the page loads its own values
    /// when attached.
    /// </summary>
    [AdminEntry("service")]
    public static Task OpenAsync(AdminContext context)
        => DialogLayer.Current.ShowAsync<string>(new ServicePage(context));
}
