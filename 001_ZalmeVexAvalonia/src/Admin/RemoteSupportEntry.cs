/*
 * Admin entry "remoteSupport": opens RemoteSupportPage for the given context on the current dialog
 * layer.
 */
using System.Threading.Tasks;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;

namespace ZalmeVex.Avalonia.Admin;

public static class RemoteSupportEntry
{
    [AdminEntry("remoteSupport")]
    public static Task OpenAsync(AdminContext context)
    {
        return DialogLayer.Current.ShowAsync<string>(new RemoteSupportPage(context));
    }
}
