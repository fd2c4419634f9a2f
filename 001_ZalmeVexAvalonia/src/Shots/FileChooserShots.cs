/*
 * Drives the file chooser dialog for screenshots, first at the window's current size and then at
 * 1024 × 768. Each pass opens the dialog to pick a picture from a stick, then opens it again to
 * save a CSV report. Fill writes a folder tree under AppPaths.Root. Sticks gives the dialog a
 * UsbSticks whose command runner answers lsblk and mount with fixed text that points at that tree.
 * Each dialog is driven by TouchAsync taps, shot, closed with Escape and awaited before the next
 * one opens.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Data;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Shots;

/// <summary>The file chooser in full: a picture picked off the stick and a save onto it, at full
/// size and at 1024 × 768. The USB list and mount command come indirect.</summary>
public sealed class FileChooserShots : IShotSequence
{
    public int Order => 97;

    public async Task RunAsync(MainWindow window, string folder)
    {
        var stick = Path.Combine(AppPaths.Root, "shot-usb", "PRODAZBA");
        Fill(stick);
        FilePlace[] places = [FileChooser.Folder("Слики на касата", AppPaths.ImagesFolder)];
        Directory.CreateDirectory(AppPaths.ImagesFolder);
        // The window size is saved here and restored after the loop; only the second pass resizes
        // and adds "-1024" to the shot names.
        var width = window.Width;
        var height = window.Height;
        foreach (var small in new[] { false, true })
        {
            if (small)
            {
                window.Width = 1024;
                window.Height = 768;
                await Task.Delay(600);
            }

            var suffix = small ? "-1024" : string.Empty;
            var open = new FileChooserDialog(
                new FileChooserRequest(FileChooserMode.Open, "Слика на салата", FileKind.Pictures),
                Sticks(stick), places);
            // The ShowAsync task stays pending while the dialog is tapped and shot, and finishes
            // once Escape closes the dialog.
            var asking = window.Dialogs.ShowAsync<string[]?>(open);
            await Task.Delay(700);
            window.SaveShot(folder, "avalonia-filepicker-usb" + suffix);
            await TouchAsync(open, "USB: PRODAZBA (14,9 GB)");
            await TouchAsync(open, "Слики за салата");
            await TouchAsync(open, "тераса.png");
            await Task.Delay(500);
            window.SaveShot(folder, "avalonia-filepicker-pictures" + suffix);
            window.Dialogs.OnKey(Key.Escape);
            await asking;

            var save = new FileChooserDialog(
                new FileChooserRequest(FileChooserMode.Save, "Зачувај го извештајот", FileKind.Csv,
                    SuggestedName: "promet-20261001-20261026.csv"),
                Sticks(stick), []);
            asking = window.Dialogs.ShowAsync<string[]?>(save);
            await Task.Delay(600);
            await TouchAsync(save, "USB: PRODAZBA (14,9 GB)");
            await TouchAsync(save, "Извештаи");
            await Task.Delay(400);
            window.SaveShot(folder, "avalonia-filepicker-save" + suffix);
            window.Dialogs.OnKey(Key.Escape);
            await asking;
        }
        window.Width = width;
        window.Height = height;
        await Task.Delay(400);
    }

    /// <summary>The same tap the finger makes (the label's own button).</summary>
    private static async Task TouchAsync(Control dialog, string text)
    {
        // Fires the first Tap under the dialog that holds a TextBlock with exactly this text. With
        // no match nothing fires and only the 500 ms wait happens, so a changed label shows up
        // only as a stale shot.
        dialog.GetVisualDescendants().OfType<Tap>()
            .FirstOrDefault(t => t.GetVisualDescendants().OfType<TextBlock>().Any(b => b.Text == text))?.Fire();
        await Task.Delay(500);
    }

    private static UsbSticks Sticks(string stick)
    {
        const string Lsblk =
            "{\"blockdevices\":[\r\n   {\"name\":\"sdb\", \"path\":\"/dev/sdb\", \"rm\":true, \"tran\":\"usb\", \"type\":\"disk\", \"mountpoints\":[null], \"fstype\":null, \"size\":\"14.9G\",\r\n    \"children\":[{\"name\":\"sdb1\", \"path\":\"/dev/sdb1\", \"rm\":true, \"type\":\"part\", \"mountpoints\":[null], \"label\":\"PRODAZBA\", \"fstype\":\"exfat\", \"size\":\"14.9G\"}]},\r\n   {\"name\":\"sdc\", \"path\":\"/dev/sdc\", \"rm\":true, \"tran\":\"usb\", \"type\":\"disk\", \"mountpoints\":[null], \"fstype\":null, \"size\":\"7.5G\",\r\n    \"children\":[{\"name\":\"sdc1\", \"path\":\"/dev/sdc1\", \"rm\":true, \"type\":\"part\", \"mountpoints\":[null], \"label\":\"KINGSTON\", \"fstype\":\"vfat\", \"size\":\"7.5G\"}]}\r\n]}";
        return new UsbSticks(new CommandRunner((program, arguments, _) =>
        {
            // lsblk gets the JSON of two unmounted USB disks. A call whose first argument is
            // "mount" reports arguments[2] as mounted at the stick folder, so browsing opens what
            // Fill wrote. Any other command succeeds with empty output.
            CommandResult result =
                program == "lsblk" ? new CommandResult(0, Lsblk, string.Empty)
                : arguments[0] == "mount" ? new CommandResult(0, "Mounted " + arguments[2] + " at " + stick + "\n", string.Empty)
                : new CommandResult(0, string.Empty, string.Empty);
            return Task.FromResult(result);
        }));
    }

    /// <summary>A stick with pictures, report files, a text file and folders of its own.</summary>
    private static void Fill(string stick)
    {
        var images = Path.Combine(stick, "Слики за салата");
        Directory.CreateDirectory(images);
        Directory.CreateDirectory(Path.Combine(stick, "Извештаи"));
        Directory.CreateDirectory(Path.Combine(stick, "Мени 2026"));
        Directory.CreateDirectory(Path.Combine(images, "стари"));
        string[] names = ["тераса.png", "бар.png", "сала-1.png", "сала-2.png", "градина.png", "шанк.png"];
        var pictures = FloorBuiltIns.Entries.Where(FloorBuiltIns.IsAvailable).ToList();
        // Writes min(6, count) pictures from the available built-ins, taking source index i * 3 %
        // count; with 10 pictures the six files get 0, 3, 6, 9, 2, 5.
        for (var i = 0; i < names.Length && i < pictures.Count; i++)
            File.WriteAllBytes(Path.Combine(images, names[i]), FloorBuiltIns.Bytes(pictures[i * 3 % pictures.Count]));
        // The text file and the two reports give the chooser entries that are not pictures, and
        // existing files in the folder the save shot browses into.
        File.WriteAllText(Path.Combine(images, "белешки.txt"), "не е слика");
        File.WriteAllText(Path.Combine(stick, "Извештаи", "promet-20260901-20260930.csv"), "Извештај");
        File.WriteAllText(Path.Combine(stick, "Извештаи", "promet-20260801-20260831.csv"), "Извештај");
    }
}
