/*
 * For the current width and then 1024, captures every setup wizard page and the admin screen, then
 * returns the window to the home screen; finally puts the width back. Only the width changes, so
 * the height stays as it was.
 */
using ZalmeVex.Avalonia.Dialogs;

namespace ZalmeVex.Avalonia.Shots;

/// <summary>
/// Паритет 2: почетниот волшебник за поставување и Администрацијата — во
/// тековната широчина и во 1024.
/// </summary>
public sealed class Parity2Shots : IShotSequence
{
    public int Order => 90;

    public async Task RunAsync(MainWindow window, string folder)
    {
        var width = window.Width;
        try
        {
            // Тековната широчина, па 1024
            foreach (var (w, suffix) in new[] { (width, string.Empty), (1024d, "-1024") })
            {
                window.Width = w;
                await Task.Delay(400);
                await WizardAsync(window, folder, suffix);
                var admin = new ZalmeVex.Core.Ports.UserInfo(3, "goran", "Горан", true, true);
                window.Show(new ZalmeVex.Avalonia.Screens.AdminScreen(window.Services, admin),
                    "Администрација", admin.DisplayName);
                await Task.Delay(700);
                window.SaveShot(folder, "avalonia-parity2-admin" + suffix);
                // Returning to the home screen leaves the window there before the next pass or the
                // next sequence.
                window.ShowHome(new ZalmeVex.Core.Ports.UserInfo(1, "marko", "Марко", false, false));
                await Task.Delay(400);
            }
        }
        finally
        {
            window.Width = width;
        }
    }

    /// <summary>
    /// Opens a new wizard for each page index and saves it as setup-{index+1}-{page name}, so index
    /// 2 at 1024 gives "avalonia-parity2-setup-3-terminal-1024". The pages array only supplies the
    /// file names.
    /// </summary>
    private static async Task WizardAsync(MainWindow window, string folder, string suffix)
    {
        string[] pages = { "role", "licence", "terminal", "device", "printer", "users",
                           "groups", "products", "floor", "done" };
        var page = 0;
        while (page < pages.Length)
        {
            var wizard = SetupWizardDialog.ForPictures(window.Services, page);
            var shown = DialogLayer.Current.ShowAsync<string>(wizard);
            await Task.Delay(500);
            window.SaveShot(folder, $"avalonia-parity2-setup-{page + 1}-{pages[page]}{suffix}");
            if (page == 0)
            {
                // На првата страница и изборот за втора каса
                wizard.ChooseSecondTillForPictures();
                // The second-till choice gets a longer 2500 ms wait before its extra capture.
                await Task.Delay(2500);
                window.SaveShot(folder, "avalonia-parity2-setup-1-second-till" + suffix);
            }
            DialogLayer.Current.OnKey(global::Avalonia.Input.Key.Escape);
            await shown;
            page++;
        }
    }
}
