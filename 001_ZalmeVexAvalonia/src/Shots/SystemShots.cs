/*
 * Takes screenshots of the system administration pages. It shows the admin screen for a supervisor
 * user, then opens each page in turn. For each page it waits, saves a shot, and presses keys until
 * no dialog is open. A page that fails is recorded in a text file and the run goes on. The page
 * set runs once at the window's current width and again at width 1024, and the original width is
 * restored afterwards.
 */
using Avalonia.Input;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Admin;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Ports;
using ZalmeVex.Stratus;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Shots;

public sealed class SystemShots : IShotSequence
{
    public int Order => 60;

    public async Task RunAsync(MainWindow window, string folder)
    {
        var user = new UserInfo(3, "petar", "Петар", IsSupervisor: true, CanDiscount: true);
        var services = window.Services;
        var dialogs = services.GetRequiredService<ITillDialogs>();
        var context = new AdminContext(services, user, dialogs);
        window.Show(new AdminScreen(services, user), "Администрација", user.DisplayName);
        await Task.Delay(500);
        // The page task is started but not awaited here, so the shot shows the page while it is
        // still open. It is awaited only after every dialog has closed. Its exception is written
        // to a -failed.txt file, so the remaining pages still run.
        async Task Open(string name, Func<Task> open, int wait = 1200)
        {
            var task = open();
            await Task.Delay(wait);
            window.SaveShot(folder, "avalonia-system-" + name);
            // Enter (or Escape where a page takes no Enter) is pressed until every stacked dialog closes, so nested confirmations don't
            // leave the next shot blocked.
            while (window.Dialogs.IsOpen)
            {
                if (!window.Dialogs.OnKey(Key.Enter)) window.Dialogs.OnKey(Key.Escape);
                await Task.Delay(150);
            }

            try
            {
                await task;
            }
            catch (Exception exception)
            {
                File.WriteAllText(Path.Combine(folder, "avalonia-system-" + name + "-failed.txt"), exception.ToString());
            }
        }
        // Opens the same eight pages with a name suffix, so shots from the narrow pass get their
        // own file names. For example, "stratus-1024" is saved beside "stratus".
        async Task Trio(string suffix)
        {
            await Open("stratus" + suffix, () => StratusEntry.OpenAsync(context));
            await Open("erp" + suffix, () => ErpEntry.OpenAsync(context));
            // This page waits 2500 ms before its shot, in place of the default 1200 ms.
            await Open("general" + suffix, () => GeneralEntry.OpenAsync(context), 2500);
            await Open("backup" + suffix, () => BackupEntry.OpenAsync(context));
            await Open("licence" + suffix, () => LicenceEntry.OpenAsync(context));
            await Open("diagnostics" + suffix, () => DiagnosticsEntry.OpenAsync(context));
            // Restore is pointed at a database path in the temp folder rather than taking the
            // context.
            await Open("restore" + suffix, () => BackupEntry.RestoreAsync(dialogs, Path.Combine(Path.GetTempPath(), "zalmevex-shots-restore.db")));
            await Open("migration" + suffix, () => DialogLayer.Current.ShowAsync<string?>(new StratusMigrationWizard(services.GetRequiredService<CatalogueMigration>(), services.GetRequiredService<MasterDataSync>(), dialogs)), 2500);
        }
        // An empty suffix gives the base names, such as avalonia-system-stratus.
        await Trio(string.Empty);
        await Open("update", () => UpdateEntry.OpenAsync(context));
        await Open("erp-documents", () => DialogLayer.Current.ShowAsync<string?>(new ErpDocumentsPage(context)));
        await Open("terms", () => DialogLayer.Current.ShowAsync<string?>(new LicenceTermsDialog(services.GetRequiredService<ISettingsStore>(), services.GetRequiredService<IClock>())));
        await Open("training", () => TrainingEntry.OpenAsync(context), 800);
        // The width is saved and later restored in a finally block, so a failure in the 1024 pass
        // still returns the window to its former size.
        var width = window.Width;
        window.Width = 1024;
        await Task.Delay(600);
        try
        {
            await Trio("-1024");
        }
        finally
        {
            window.Width = width;
            await Task.Delay(400);
        }
    }
}
