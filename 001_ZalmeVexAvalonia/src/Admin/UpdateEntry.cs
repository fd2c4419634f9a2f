/*
 * Registers the "update" admin entry, which shows an UpdatePage built from the resolved
 * UpdateService and the context's dialogs on the current dialog layer.
 */
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Application;
using Microsoft.Extensions.DependencyInjection;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>
/// Влез во ажурирање од Админ.
/// </summary>
public static class UpdateEntry
{
    [AdminEntry("update")]
    public static Task OpenAsync(AdminContext context) => DialogLayer.Current.ShowAsync<string>(
        new UpdatePage(context.Services.GetRequiredService<UpdateService>(), context.Dialogs));
}
