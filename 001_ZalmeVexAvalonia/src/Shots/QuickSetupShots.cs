/*
 * Shoots each page of the setup wizard over the login screen in three variants: new, filled and
 * retail. It adds retail's terminal page, then repeats the filled variant at 1024 by 768. For
 * every page a fresh wizard is built for one page index, filled for the variant, shown and shot.
 * It is then closed with Escape and awaited before the next wizard is built.
 */
using Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ZalmeVex.Avalonia.Shots;

public sealed class QuickSetupShots : IShotSequence
{
    public int Order => 21;

    public async Task RunAsync(MainWindow window, string folder)
    {
        var services = window.Services;
        var layer = DialogLayer.Current;
        window.Show(new LoginScreen(services), "Поставување", string.Empty);
        await Task.Delay(500);

        var pages = new[] { "users", "groups", "products", "floor", "done" };

        async Task Pass(string variant, bool retail, bool filled)
        {
            // Retail skips the floor plan page.
            var shown = retail ? pages.Where(p => p != "floor").ToArray() : pages;
            for (var i = 0; i < shown.Length; i++)
            {
                // The page index is 5 + i. The file name takes its number and page name from the
                // filtered list, so the retail run writes "avalonia-quicksetup-retail-4-done" for
                // i = 3, which uses index 8.
                var wizard = SetupWizardDialog.ForPictures(services, 5 + i);
                wizard.FillForPictures(retail, filled);
                var open = layer.ShowAsync<string>(wizard);
                await Task.Delay(600);
                window.SaveShot(folder, $"avalonia-quicksetup-{variant}-{i + 1}-{shown[i]}");
                layer.OnKey(global::Avalonia.Input.Key.Escape);
                await open;
            }
        }

        await Pass("new", false, false);
        await Pass("filled", false, true);
        await Pass("retail", true, false);

        // Retail's terminal page.
        var terminal = SetupWizardDialog.ForPictures(services, 2);
        terminal.FillForPictures(true, false);
        var shownTerminal = layer.ShowAsync<string>(terminal);
        await Task.Delay(600);
        window.SaveShot(folder, "avalonia-quicksetup-retail-0-terminal");
        layer.OnKey(global::Avalonia.Input.Key.Escape);
        await shownTerminal;

        // Width and height are both kept so the finally block can restore them even if the narrow
        // pass throws.
        var width = window.Width;
        var height = window.Height;
        window.Width = 1024;
        window.Height = 768;
        await Task.Delay(500);
        try
        {
            await Pass("1024", false, true);
        }
        finally
        {
            window.Width = width;
            window.Height = height;
            await Task.Delay(300);
        }
    }
}
