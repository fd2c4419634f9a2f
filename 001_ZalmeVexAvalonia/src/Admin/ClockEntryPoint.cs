using System.Threading.Tasks;
using ZalmeVex.Avalonia.Dialogs;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>The supervisor's hours report: a month of this shop's shifts, the
/// open ones marked, each his to close or correct.</summary>
public static class ClockEntryPoint
{
    [Screens.AdminEntry("clock")]
    public static Task OpenAsync(Screens.AdminContext context) => DialogLayer.Current!.ShowAsync(new ClockPage(context));
}
