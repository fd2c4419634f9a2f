/*
 * Walks the floor setup screens as a supervisor. It starts with the settings page and then the
 * section editor for the first section. On top of the open editor it shows the new-table name
 * prompt, the table type picker and the colour chooser. Each prompt is shown, shot, closed with
 * Escape and awaited before the next one. The editor stays open underneath and is closed last.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Admin;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Shots;

/// <summary>The whole setting-up floor, from the settings page through every dialog of the
/// section editor. Each dialog is shown, shot and closed again.</summary>
public sealed class FloorSetupShots : IShotSequence
{
    public int Order => 90;

    public async Task RunAsync(MainWindow window, string folder)
    {
        ArgumentNullException.ThrowIfNull(window);
        var goran = new UserInfo(3, "goran", "Горан", IsSupervisor: true, CanDiscount: true);
        var services = window.Services;
        var dialogs = services.GetRequiredService<ZalmeVex.Till.ITillDialogs>();
        var openPage = FloorSetupEntry.OpenAsync(new AdminContext(services, goran, dialogs));
        await Task.Delay(900);
        window.SaveShot(folder, "avalonia-floorsetup-settings");
        window.Dialogs.OnKey(Key.Escape);
        await openPage;

        var sections = await services.GetRequiredService<IMasterDataStore>().GetSectionsAsync();
        var section = sections.First();
        // Adds a shape object to the first section before the editor opens, so the object is on
        // the plan the editor loads.
        await services.GetRequiredService<IFloorPlanStore>()
            .SaveObjectAsync(FloorEditRules.ShapeObject(section.Id, "dead") with { X = 8600, Y = 8300 });

        var openEditor = FloorEditorDialog.OpenAsync(services, goran, section.Id);
        await Task.Delay(1200);
        // The editor is found as the child of a Border in the dialog layer. If it is not there, or
        // the section has four or fewer non-decor items, the three editor shots are skipped.
        var editor = window.Dialogs.Children.OfType<Border>().Select(b => b.Child)
            .OfType<FloorEditorDialog>().FirstOrDefault();
        if (editor is not null)
        {
            var tables = editor.Floor.Items.Where(i => !i.IsDecor).ToList();
            if (tables.Count > 4)
            {
                // The shots show one selected table (the last one), then the first three selected
                // together, then the tool strip scrolled to its end.
                editor.Floor.Selected = tables[^1];
                await Task.Delay(400);
                window.SaveShot(folder, "avalonia-floorsetup-editor");
                editor.Floor.Select(tables.Take(3));
                await Task.Delay(400);
                window.SaveShot(folder, "avalonia-floorsetup-editor-several");
                editor.ScrollToolsToEnd();
                await Task.Delay(400);
                window.SaveShot(folder, "avalonia-floorsetup-editor-tools");
            }
        }

        var setup = FloorSetup.For(services, goran);
        var name = FloorSetupAsk.TextAsync("Нова маса", "Име на новата маса", "1",
            n => setup.TableNameProblemAsync(n));
        await Task.Delay(500);
        // Return submits the prefilled "1" through TableNameProblemAsync, and the shot shows the
        // prompt after that check; Escape then closes it.
        window.Dialogs.OnKey(Key.Return);
        await Task.Delay(500);
        window.SaveShot(folder, "avalonia-floorsetup-new-table");
        window.Dialogs.OnKey(Key.Escape);
        await name;

        var kind = FloorSetupAsk.PictureAsync("Тип на „5“", [
            new PictureChoiceItem("Без тип — само облик", "none"),
            new PictureChoiceItem("Квадратна за 4", "square"),
            new PictureChoiceItem("Тркалезна за 4", "round", null, TableShape.Round),
            new PictureChoiceItem("Овална за 8", "oval", null, TableShape.Oval)]);
        await Task.Delay(500);
        window.SaveShot(folder, "avalonia-floorsetup-table-type");
        window.Dialogs.OnKey(Key.Escape);
        await kind;

        var colour = FloorSetupAsk.ChooseAsync(services.GetRequiredService<ITillDialogs>(), window, "Боја",
            FloorEditRules.ColourChoices);
        await Task.Delay(500);
        window.SaveShot(folder, "avalonia-floorsetup-colour");
        window.Dialogs.OnKey(Key.Escape);
        await colour;

        // This Escape closes the editor, whose task has been pending since it was opened.
        window.Dialogs.OnKey(Key.Escape);
        await openEditor;
    }
}
