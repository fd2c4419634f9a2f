/*
 * Captures screenshots of a run of administration dialogs, first at the window's current width and
 * then again at a width of 1024. A local helper starts one dialog and takes its shot while the
 * dialog is still open. It then presses keys on the window's dialog layer until nothing is open.
 * Only after that does it await the opening task, so a failure is written to a text file beside
 * the shots and the run goes on. A second helper runs the whole list with a name suffix, so the
 * two passes write different file names.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Admin;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;
using ZalmeVex.Web;
using System;
using System.IO;
using System.Threading.Tasks;

namespace ZalmeVex.Avalonia.Shots;

/// <summary>Second block of system-area surfaces: Stratus, restore, licence/terms, diagnostics, update and the ERP screens.</summary>
public sealed class Parity2SystemShots : IShotSequence
{
    public int Order => 94;

    public async Task RunAsync(MainWindow window, string folder)
    {
        ArgumentNullException.ThrowIfNull(window);
        // One admin user record is shared by the admin screen and the context handed to every
        // entry point below.
        var user = new UserInfo(3, "goran", "Горан", true, true);

        // The wait is in milliseconds and defaults to 1200. Callers pass 2500 for the migration
        // wizard and the general page, and 800 for the training page.
        async Task Open(string name, Func<Task> open, int wait = 1200)
        {
            // The task is held rather than awaited, because it completes only when the dialog
            // closes. Awaiting it here would block before the shot is taken.
            var opening = open();
            await Task.Delay(wait);                                 // modals render, background work starts
            window.SaveShot(folder, $"avalonia-parity2-{name}");
            // Enter (or Escape where a page takes no Enter) is pressed until no dialog remains, so nested dialogs opened by one entry
            // point are closed as well.
            while (window.Dialogs.IsOpen)                           // back out so the next shot starts clean
            {
                if (!window.Dialogs.OnKey(global::Avalonia.Input.Key.Enter)) window.Dialogs.OnKey(global::Avalonia.Input.Key.Escape);
                await Task.Delay(150);
            }

            // The task is awaited only once no dialog is open. An exception from the entry point
            // is saved as "avalonia-parity2-{name}-failed.txt" in the shot folder, and the next
            // dialog still runs.
            try
            {
                await opening;
            }
            catch (Exception ex)
            {
                File.WriteAllText(Path.Combine(folder, $"avalonia-parity2-{name}-failed.txt"), ex.ToString());
            }
        }

        var services = window.Services;
        var dialogs = services.GetRequiredService<ITillDialogs>();
        // The context bundles the services, the user and the dialog service that the entry points
        // and pages take.
        var context = new AdminContext(services, user, dialogs);

        // The admin screen is shown first so every dialog opens over it. The 500 ms pause gives it
        // time to render before the first shot.
        window.Show(new AdminScreen(services, user), "Администрација", user.DisplayName);
        await Task.Delay(500);

        async Task Pass(string suffix)
        {
            // Each Open call is awaited, so dialogs appear one at a time and the previous one is
            // fully closed before the next starts.
            await Open("stratus" + suffix, () => StratusEntry.OpenAsync(context));
            await Open("migration" + suffix, () => DialogLayer.Current.ShowAsync<string>(
                new StratusMigrationWizard(services.GetRequiredService<ZalmeVex.Stratus.CatalogueMigration>(),
                    services.GetRequiredService<ZalmeVex.Stratus.MasterDataSync>(), dialogs)), 2500);
            await Open("erp" + suffix, () => ErpEntry.OpenAsync(context));
            await Open("erp-documents" + suffix, () => DialogLayer.Current.ShowAsync<string>(new ErpDocumentsPage(context)));
            await Open("general" + suffix, () => GeneralEntry.OpenAsync(context), 2500);
            await Open("backup" + suffix, () => BackupEntry.OpenAsync(context));
            // Restore is started directly with a file path in the system temp folder. With the
            // suffix "-1024" its shot is named "avalonia-parity2-restore-1024".
            await Open("restore" + suffix, () => BackupEntry.RestoreAsync(dialogs,
                Path.Combine(Path.GetTempPath(), "zalmevex-parity2-restore.db")));
            await Open("licence" + suffix, () => LicenceEntry.OpenAsync(context));
            await Open("terms" + suffix, () => DialogLayer.Current.ShowAsync<string>(new LicenceTermsDialog(
                services.GetRequiredService<ISettingsStore>(), services.GetRequiredService<ZalmeVex.Core.Ports.IClock>())));
            await Open("diagnostics" + suffix, () => DiagnosticsEntry.OpenAsync(context));
            await Open("update" + suffix, () => UpdateEntry.OpenAsync(context));
            await Open("training" + suffix, () => TrainingEntry.OpenAsync(context), 800);
        }

        // With an empty suffix, the first pass writes names such as "avalonia-parity2-general".
        await Pass(string.Empty);

        // The current width is kept so the finally block can restore it even if the narrow pass
        // throws. The pause lets layout settle at 1024.
        var width = window.Width;
        window.Width = 1024;
        await Task.Delay(600);
        try
        {
            await Pass("-1024");
        }
        finally
        {
            // Restoring the width here leaves later sequences at the window's original size.
            window.Width = width;
            await Task.Delay(400);
        }
    }
}
