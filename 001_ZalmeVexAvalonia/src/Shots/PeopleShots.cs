/*
 * Walks the staff-related admin pages and saves a screenshot of each: the staff list and an edit
 * form, key enrolment, the work-clock table with a shift correction, phone pairing with a QR code,
 * a kitchen-screen pairing dialog and the service page. Each page is shown through the shared
 * dialog layer and its task is kept without awaiting. After a delay the shot is taken, then Escape
 * closes the page and the kept task is awaited, so no section leaves a dialog open for the next.
 * The sequence also writes data: two clock punches and a new pairing code are created through the
 * registered services before their pages are shot.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Admin;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;
using ZalmeVex.Printing;
using ZalmeVex.Till;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ZalmeVex.Avalonia.Shots;

public sealed class PeopleShots : IShotSequence
{
    public int Order => 30;

    public async Task RunAsync(MainWindow window, string folder)
    {
        var services = window.Services;

        // This admin user is used for the context, the admin screen, and as the owner id of the
        // pairing code issued below.
        var goran = new UserInfo(3, "goran", "Горан", true, true);
        var context = new AdminContext(services, goran, services.GetRequiredService<ITillDialogs>());
        var layer = DialogLayer.Current;

        window.Show(new AdminScreen(services, goran), "Администрација", goran.DisplayName);
        await Task.Delay(500);

        // 1. Staff page, then one member opened for editing.
        var staffPage = new StaffPage(context);
        // ShowAsync completes only when the page closes. Keeping the task lets the shot be taken
        // while the page is open, with the close awaited later.
        var staffShown = layer.ShowAsync<string>(staffPage);
        await Task.Delay(700);
        window.SaveShot(folder, "avalonia-people-staff");

        var staff = services.GetRequiredService<IStaffEditor>();
        // The member is found by display name in the editor's list. If no member has that name,
        // the edit shot is skipped.
        var ana = (await staff.ListAsync()).FirstOrDefault(e => e.DisplayName == "Ана");
        if (ana is not null)
        {
            // The member is opened on the staff page that is already showing, not in a new dialog.
            staffPage.ShowForShot(ana);
            await Task.Delay(500);
            window.SaveShot(folder, "avalonia-people-staff-edit");
        }

        var enrol = layer.ShowAsync<string>(
            new StaffKeyEnrolDialog(StaffAdmin.EnrolCaption("Ана")));
        await Task.Delay(400);
        window.SaveShot(folder, "avalonia-people-staff-key");
        // The first Escape closes the enrol dialog and the second closes the staff page beneath it,
        // so two presses are needed in this order.
        layer.OnKey(global::Avalonia.Input.Key.Escape);
        await enrol;
        layer.OnKey(global::Avalonia.Input.Key.Escape);
        await staffShown;

        // 2. A clocked-in pair, so the table has something to correct.
        var clock = services.GetRequiredService<WorkClock>();
        // Punches for two users built inline, with ids 1 and 2, are written before the clock page
        // is created.
        await clock.PunchAsync(new UserInfo(1, "marko", "Марко", false, false), default);
        await clock.PunchAsync(new UserInfo(2, "ana", "Ана", false, false), default);

        var clockPage = new ClockPage(context);
        var hoursShown = layer.ShowAsync<string>(clockPage);
        await Task.Delay(700);
        window.SaveShot(folder, "avalonia-people-clock");

        var clockStore = services.GetRequiredService<IWorkShiftStore>();
        // The window runs from yesterday to tomorrow, and the first shift in it is the one
        // corrected. If the store returns none, the correction shot is skipped.
        var move = (await clockStore.GetAsync(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1))).FirstOrDefault();
        if (move is not null)
        {
            var shift = layer.ShowAsync<ClockShiftTime>(
                new ClockShiftTimeDialog(WorkHoursReport.CorrectCaption(move), move, true));
            await Task.Delay(500);
            window.SaveShot(folder, "avalonia-people-clock-correct");
            // This Escape closes only the correction dialog; the clock page underneath stays open
            // until the next one.
            layer.OnKey(global::Avalonia.Input.Key.Escape);
            await shift;
        }

        layer.OnKey(global::Avalonia.Input.Key.Escape);
        await hoursShown;

        // 3. Phones page with a pairing code shown, and the device-added screen.
        //    A QR that cannot be built from the code is skipped.
        var phones = new PhonesPage(context);
        var phonesShown = layer.ShowAsync<string>(phones);
        await Task.Delay(700);
        window.SaveShot(folder, "avalonia-people-phones");

        var pairing = services.GetRequiredService<PhonePairing>();
        // The pairing code is issued under the admin user's id. Its expiry shown on the page is
        // the current local time plus PhonePairing.CodeLifetime.
        var code = pairing.NewCode(goran.Id, DeviceKind.Phone, null, false);
        // The QR content is a pairing URL with the code appended as its t query value.
        var modules = QrCode.Modules("https://192.168.1.10/pair?t=" + code);
        if (modules is not null)
        {
            phones.ShowCode(code, modules, DateTime.Now + PhonePairing.CodeLifetime);
            await Task.Delay(400);
            window.SaveShot(folder, "avalonia-people-phones-qr");
        }

        layer.OnKey(global::Avalonia.Input.Key.Escape);
        await phonesShown;

        // The pair-screen dialog opens only after the phones page has closed. It uses a kitchen
        // station built inline with id 1.
        var screen = layer.ShowAsync<string>(new PhonesPairScreenDialog(services, goran.Id,
            new KitchenStation(1, "Кујна", null, 0, true)));
        await Task.Delay(400);
        window.SaveShot(folder, "avalonia-people-pair-screen");
        layer.OnKey(global::Avalonia.Input.Key.Escape);
        await screen;

        // 4. Tip and service charge.
        var service = new ServicePage(context);
        // The service page is the last one. Once its task completes, the admin screen is left with
        // no dialog open.
        var serviceShown = layer.ShowAsync<string>(service);
        await Task.Delay(700);
        window.SaveShot(folder, "avalonia-people-service");
        layer.OnKey(global::Avalonia.Input.Key.Escape);
        await serviceShown;
    }
}
