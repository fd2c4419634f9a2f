/*
 * Checks what the floor's mode switch does and which order screen a table opens on, writing shots
 * and a mode.txt record into the folder. Without a FloorScreen in the window it only writes
 * mode-no-floor.txt. The table is opened by calling FloorScreen's non-public OpenAsync through
 * reflection, and whichever order screen appears is left at the end.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;

namespace ZalmeVex.Avalonia.Shots;

/// <summary>The mode switch in reach at the floor, and which order screen a table opens on
/// after it is tapped.</summary>
public sealed class ModeShots : IShotSequence
{
    public int Order => 6;

    public async Task RunAsync(MainWindow window, string folder)
    {
        if (window.Content is not Control root
            || root.GetVisualDescendants().OfType<FloorScreen>().FirstOrDefault() is not { } floor)
        {
            File.WriteAllText(Path.Combine(folder, "mode-no-floor.txt"), "no floor");
            return;
        }

        // First throws when no Tap label starts with "Режим"; the label is read before and after
        // the tap to record what the switch did.
        var mode = floor.GetVisualDescendants().OfType<Tap>().First(t => t.Label.StartsWith("Режим", StringComparison.Ordinal));
        var before = mode.Label;
        mode.Fire();
        await Task.Delay(400);
        window.SaveShot(folder, "avalonia-mode-1-tapped");
        File.WriteAllText(Path.Combine(folder, "mode.txt"), $"before: {before}\nafter: {mode.Label}\n");
        var masterData = window.Services.GetRequiredService<ZalmeVex.Core.Ports.IMasterDataStore>();
        var section = (await masterData.GetSectionsAsync())[0];
        var table = (await masterData.GetTablesAsync(section.Id)).First(t => t.Name == "2");
        // The method is looked up by name. If it is renamed or its parameters change, the
        // null-forgiving lookup or the Invoke fails at run time.
        var openMethod = typeof(FloorScreen).GetMethod("OpenAsync", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var opening = (Task)openMethod.Invoke(floor, [table.Id, table.Name])!;
        await Task.Delay(1200);
        // Return is sent to the dialog layer while the open is still pending, before its task is
        // awaited.
        window.Dialogs.OnKey(global::Avalonia.Input.Key.Return);
        await opening;
        await Task.Delay(800);
        window.SaveShot(folder, "avalonia-mode-2-opened");
        var opened = root.GetVisualDescendants().OfType<OrderKeyboardScreen>().Any() ? "keyboard"
            : root.GetVisualDescendants().OfType<OrderScreen>().Any() ? "touch" : "neither";
        File.AppendAllText(Path.Combine(folder, "mode.txt"), "opened on: " + opened + "\n");

        // The keyboard order screen is left first; the touch screen is left only when no keyboard
        // screen exists.
        var keyboard = root.GetVisualDescendants().OfType<OrderKeyboardScreen>().FirstOrDefault();
        if (keyboard is not null) await keyboard.LeaveAsync();
        else if (root.GetVisualDescendants().OfType<OrderScreen>().FirstOrDefault() is { } touch) await touch.LeaveAsync();
    }
}
