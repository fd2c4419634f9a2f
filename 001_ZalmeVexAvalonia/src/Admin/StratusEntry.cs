using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Stratus;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>The Stratus administration entry: opens the Stratus page over the Administration screen.</summary>
public static class StratusEntry
{
    /// <summary>Opens the Stratus page over the Administration screen.</summary>
    [AdminEntry("stratus")]
    public static Task OpenAsync(AdminContext context) => DialogLayer.Current.ShowAsync<string>(new StratusPage(context.Services, context.Dialogs, null));
}
