/*
 * Shoots the room colour picker, then the floor editor and the home floor painted in each of five
 * colours in turn. The first section's stored picture and the "floor.view" setting are read before
 * anything changes. The finally block puts the picture back, sets the colour and view, and returns
 * to the home screen, so later sequences start from a known floor.
 */
using Avalonia.Input;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Admin;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Shots;

/// <summary>The colour of a room — the chip palette, a chosen one, and the room around them.
/// The floor view and the room picture are switched around, so the test puts them back.</summary>
public sealed class FloorColourShots : IShotSequence
{
    public int Order => 92;

    public async Task RunAsync(MainWindow window, string folder)
    {
        ArgumentNullException.ThrowIfNull(window);
        var goran = new UserInfo(3, "goran", "Горан", IsSupervisor: true, CanDiscount: true);
        var services = window.Services;
        var settings = services.GetRequiredService<ISettingsStore>();
        var plan = services.GetRequiredService<IFloorPlanStore>();
        var setup = FloorSetup.For(services, goran);
        var sections = await services.GetRequiredService<IMasterDataStore>().GetSectionsAsync();
        var section = sections.First();
        var room = await plan.GetSectionAsync(section.Id);
        // view is null when the setting was never stored; the restore then falls back to "Grid".
        var view = await settings.GetAsync("floor.view");

        await setup.SetRoomColourAsync(section.Id, "#E8D5B7");
        var picking = FloorSetupAsk.FloorColourAsync(section.Name, "#E8D5B7");
        await Task.Delay(600);
        window.SaveShot(folder, "avalonia-floorcolour-picker");
        window.Dialogs.OnKey(Key.Escape);
        await picking;

        try
        {
            // The room picture is cleared and the view forced to "Plan" so the plain colour is
            // what the shots show.
            await plan.SetSectionImageAsync(section.Id, null, 0, 0);
            await settings.SetAsync("floor.view", "Plan");
            string[] colours = ["#ECE2D2", "#B58E68", "#D49A7E", "#5F6B77", "#454A51"];
            foreach (var hex in colours)
            {
                await setup.SetRoomColourAsync(section.Id, hex);
                // The shot name takes the hex without '#' in lower case, e.g. "#B58E68" becomes
                // "b58e68".
                var slug = hex.TrimStart('#').ToLowerInvariant();
                var editing = FloorEditorDialog.OpenAsync(services, goran, section.Id);
                await Task.Delay(1200);
                window.SaveShot(folder, "avalonia-floorcolour-editor-" + slug);
                window.Dialogs.OnKey(Key.Escape);
                await editing;
                // Going back to the home screen as a non-supervisor user redraws the floor with
                // the new colour before it is shot.
                window.ShowHome(new UserInfo(1, "marko", "Марко", IsSupervisor: false, CanDiscount: false));
                await Task.Delay(1200);
                window.SaveShot(folder, "avalonia-floorcolour-floor-" + slug);
            }
        }
        finally
        {
            // The picture is restored only when the room read at the start had one; the colour is
            // then set to "#ECE2D2".
            if (room is not null && room.HasImage)
                await plan.SetSectionImageAsync(section.Id, room.ImageFile, room.ImageWidth, room.ImageHeight);
            await setup.SetRoomColourAsync(section.Id, "#ECE2D2");
            await settings.SetAsync("floor.view", view ?? "Grid");
            window.ShowHome(new UserInfo(1, "marko", "Марко", IsSupervisor: false, CanDiscount: false));
        }
    }
}
