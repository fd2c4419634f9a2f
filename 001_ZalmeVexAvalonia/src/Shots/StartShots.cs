/*
 * Walks the app through the screens seen before and around normal work, and saves a picture of
 * each into the given folder with window.SaveShot. Those screens are login, the room-based login
 * in plan and grid views, every setup wizard step, reports, manuals, day messages, the master mask
 * and the wait-for-master screen. Each step shows a screen or opens a dialog and waits a fixed
 * delay before saving. It then closes the dialog with Escape or Lift and awaits its task before
 * the next one opens. The settings "login.screen" and "floor.view" are changed for the room
 * pictures and put back even when that part fails.
 */
using Avalonia.Input;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Admin;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Shots;

/// <summary>Екраните што доаѓаат пред нормалниот тек — нивниот вид треба да остане во старт-сликите.</summary>
public sealed class StartShots : IShotSequence
{
    public int Order => 20;

    public async Task RunAsync(MainWindow window, string folder)
    {
        var p = window.Services;
        var store = p.GetRequiredService<ISettingsStore>();
        var dialogs = DialogLayer.Current;
        // A supervisor with discount rights, built in place; it backs the admin context and both
        // returns to the home screen.
        var admin = new UserInfo(3, "goran", "Горан", IsSupervisor: true, CanDiscount: true);
        var ctx = new AdminContext(p, admin, p.GetRequiredService<ITillDialogs>());

        var login = new LoginScreen(p);
        window.Show(login, "Најава");
        await Task.Delay(900);
        window.SaveShot(folder, "avalonia-start-login");
        login.ClockModeForPictures();
        await Task.Delay(300);
        window.SaveShot(folder, "avalonia-start-login-clock");
        // Read before anything is changed so it can be restored afterwards; a null value falls
        // back to "Grid".
        var floorView = await store.GetAsync("floor.view");
        await store.SetAsync("login.screen", "Room");
        // Holds an exception from the room loop so both settings are restored before it is
        // rethrown.
        object? passed = null;
        try
        {
            // и двата видови на собата: план и мрежа
            foreach (var (view, name) in new[] { ("Plan", "avalonia-start-login-room-plan"), ("Grid", "avalonia-start-login-room") })
            {
                await store.SetAsync("floor.view", view);
                var roomLogin = new LoginScreen(p);
                window.Show(roomLogin, "Најава");
                await Task.Delay(1200);                 // масите да се вчитаат
                window.SaveShot(folder, name);
                var master = p.GetRequiredService<IMasterDataStore>();
                var sections = await master.GetSectionsAsync();
                // The PIN picture is taken only when the first section exists and has at least six
                // tables, because index 5 is used; otherwise that view gets just the plain
                // picture.
                if (sections.FirstOrDefault() is { } s
                    && (await master.GetTablesAsync(s.Id)).ElementAtOrDefault(5) is { } t)
                {
                    roomLogin.PopupForPictures(new(t.Id, t.Name, s.Id));
                    // Two digit presses go into the popup so the picture shows a partly typed PIN.
                    roomLogin.OnKey(Key.D1);
                    roomLogin.OnKey(Key.D1);
                    await Task.Delay(400);
                    window.SaveShot(folder, name + "-pin");
                    // Closes the popup before the next view builds a new login screen.
                    roomLogin.OnKey(Key.Escape);
                }
            }
        }
        catch (Exception e) { passed = e; }
        await store.SetAsync("login.screen", "Pin");
        await store.SetAsync("floor.view", floorView ?? "Grid");
        // ExceptionDispatchInfo rethrows with the original stack trace; a failure here skips the
        // setup and every later picture.
        if (passed is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture((Exception)passed).Throw();
        window.Show(new LoginScreen(p), "Поставување");
        await Task.Delay(500);
        // Index i is both the wizard step passed to ForPictures and the name used in the file;
        // file numbers are one-based, so i = 0 gives avalonia-start-setup-1-role.
        string[] names = ["role", "licence", "terminal", "device", "printer", "users", "groups", "products", "floor", "done"];
        for (var i = 0; i < names.Length; i++)
        {
            var step = dialogs.ShowAsync(SetupWizardDialog.ForPictures(p, i));
            await Task.Delay(500);
            window.SaveShot(folder, $"avalonia-start-setup-{i + 1}-{names[i]}");
            // The dialog is closed before its task is awaited, so the loop can move on to the next
            // step.
            dialogs.OnKey(Key.Escape);
            await step;
        }
        window.ShowHome(admin);
        await Task.Delay(600);
        var reports = new ReportsPage(p);
        var shown = dialogs.ShowAsync(reports);
        await Task.Delay(1_200);
        window.SaveShot(folder, "avalonia-start-reports");
        // уште две јазичиња: сметките и масите
        reports.ShowTabForPictures(2);
        await Task.Delay(300);
        window.SaveShot(folder, "avalonia-start-reports-bills");
        reports.ShowTabForPictures(6);
        await Task.Delay(300);
        window.SaveShot(folder, "avalonia-start-reports-tables");
        dialogs.OnKey(Key.Escape);
        await shown;
        var which = ManualEntry.OpenAsync(ctx);
        await Task.Delay(400);
        window.SaveShot(folder, "avalonia-start-manual-which");
        dialogs.OnKey(Key.Escape);
        await which;
        var manual = ManualPage.ShowAsync(Till.ManualKind.User, "Најава");
        await Task.Delay(1_500);
        window.SaveShot(folder, "avalonia-start-manual");
        dialogs.OnKey(Key.Escape);
        await manual;
        var quick = ManualPage.ShowAsync(Till.ManualKind.QuickStart, "Брз почеток", allowBrowser: true);
        await Task.Delay(1_500);
        window.SaveShot(folder, "avalonia-start-manual-admin");
        dialogs.OnKey(Key.Escape);
        await quick;
        // Stores a message for the business day of the clock's current time, so the messages
        // dialog and the announcement have content to show.
        await p.GetRequiredService<IDayMessageStore>().AddAsync(
            p.GetRequiredService<BusinessDay>().DateOf(p.GetRequiredService<IClock>().Now),
            "Денес нема риба", admin.Id);
        var messages = MessagesEntry.OpenAsync(ctx);
        await Task.Delay(400);
        window.SaveShot(folder, "avalonia-start-messages");
        dialogs.OnKey(Key.Escape);
        await messages;
        // Announced to a second user who is not a supervisor, passing null as the first argument.
        var announce = Till.DayMessages.AnnounceAsync(null, p, new UserInfo(1, "marko", "Марко", false, false));
        await Task.Delay(400);
        window.SaveShot(folder, "avalonia-start-messages-announce");
        dialogs.OnKey(Key.Escape);
        await announce;
        var mask = new MasterMaskDialog();
        // The lost moment is set three minutes before the clock's current time.
        mask.SetLostAt(p.GetRequiredService<IClock>().Now.AddMinutes(-3));
        var masked = dialogs.ShowAsync(mask);
        await Task.Delay(400);
        window.SaveShot(folder, "avalonia-start-master-mask");
        // The mask is closed with Lift instead of Escape, and only then is its task awaited.
        mask.Lift();
        await masked;
        // адреса на која нема мастер: екранот останува да чека
        window.Show(new WaitForMasterScreen(new() { MasterUrl = "https://127.0.0.1:9/", Name = "Каса 2" }), "galreRo");
        await Task.Delay(2_500);
        window.SaveShot(folder, "avalonia-start-wait-master");
        window.ShowHome(admin);     // назад на почетниот екран
    }
}
