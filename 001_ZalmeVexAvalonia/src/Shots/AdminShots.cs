using Avalonia.Controls;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Admin;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;

namespace ZalmeVex.Avalonia.Shots;

/// <summary>The till's own windows taken from the program.</summary>
public sealed class AdminShots : IShotSequence
{
    /// <summary>
    /// The labels must match the Tap labels exactly; a missing tab is skipped, but the file numbers
    /// still follow this order.
    /// </summary>
    private static readonly string[] Tabs = ["Денес", "Артикли и залиха", "Сала и персонал", "Уреди", "Систем"];

    public int Order => 10;

    public async Task RunAsync(MainWindow window, string folder)
    {
        // A fixed manager, so every run shows the same name.
        var manager = new ZalmeVex.Core.Ports.UserInfo(3, "marija", "Марија", true, true);
        var admin = new ZalmeVex.Avalonia.Screens.AdminScreen(window.Services, manager);
        window.Show(admin, "Администрација", manager.DisplayName);
        // The delays let layout and loading finish before each capture; a slower machine may need
        // longer.
        await Task.Delay(700);
        window.SaveShot(folder, "avalonia-5-admin");

        // Every tab, in order — one screenshot per screen, so a reader always sees all of them.
        var taps = admin.GetVisualDescendants().OfType<Tap>().ToList();
        foreach (var label in Tabs)
        {
            if (taps.FirstOrDefault(t => t.Label == label) is not { } tab) continue;
            // Tap, off and on: a once-only load shows the tab as it is on the till.
            tab.Fire();
            await Task.Delay(150);
            tab.Fire();
            await Task.Delay(400);
            // The number is the tab's place in Tabs, counted from 1, so files keep their names
            // even when a tab is skipped.
            window.SaveShot(folder, $"avalonia-5-admin-tab-{Array.IndexOf(Tabs, label) + 1}");
        }

        // The code a phone pairs with, fixed so the picture is the same every run.
        var boardDialog = PhonesTillCodeDialog.ForPictures(
            new ZalmeVex.Till.PhonesAdmin(window.Services.GetRequiredService<ZalmeVex.Till.PhoneService>(),
                window.Services.GetRequiredService<ZalmeVex.Core.Application.PhonePairing>(),
                window.Services.GetRequiredService<ZalmeVex.Core.Application.IPhoneStore>(),
                window.Services.GetRequiredService<ZalmeVex.Core.Ports.ISettingsStore>(),
                window.Services.GetRequiredService<ZalmeVex.Till.ITillDialogs>()),
            manager, "482913", "Адреса на оваа каса: https://192.168.1.20");
        var shown = DialogLayer.Current!.ShowAsync<string>(boardDialog);
        await Task.Delay(500);
        window.SaveShot(folder, "avalonia-5-admin-add-till-code");
        // Escape closes the dialog, so awaiting it below finishes and later pictures do not show
        // it.
        DialogLayer.Current!.OnKey(global::Avalonia.Input.Key.Escape); // close it again before the next pictures
        await shown;
    }
}
