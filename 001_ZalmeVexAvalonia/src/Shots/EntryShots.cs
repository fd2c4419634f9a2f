using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Avalonia.Shots;

/// <summary>
/// Order entry on the quick-sale keyboard screen: typed searches and what they find.
/// </summary>
public sealed class EntryShots : IShotSequence
{
    /// <summary>
    /// Runs early, at order 8, before the later sequences.
    /// </summary>
    public int Order => 8;

    public async Task RunAsync(MainWindow window, string folder)
    {
        IServiceProvider services = window.Services;
        UserInfo marko = new(1, "marko", "Марко", false, false);
        ZalmeVex.Core.Domain.Documents.Document bill =
            await services.GetRequiredService<SalesService>().OpenQuickBillAsync(marko.Id);

        OrderKeyboardScreen screen = new(services, marko, bill);
        window.Show(screen, "Брза продажба", marko.DisplayName);
        await Task.Delay(900);

        // Each entry goes into the first or the last text box and is confirmed with Enter;
        // the result is shot and any dialog it opened is closed again.
        List<TextBox> boxes = screen.GetVisualDescendants().OfType<TextBox>().ToList();
        // The first text box takes the search by name and the last one takes the search by code.
        TextBox name = boxes[0];
        TextBox code = boxes[^1];
        (TextBox Box, string Text, string Label)[] taps =
        [
            (code, "101", "one"), (name, "ко", "several"), (name, "жжж", "none"),
        ];
        foreach ((TextBox box, string text, string label) in taps)
        {
            box.Text = text;
            // Focus and the delay come before Enter so the screen handles the key as typed input.
            box.Focus();
            await Task.Delay(300);
            // Enter is raised directly on the box as a routed KeyDown, without going through the
            // keyboard.
            box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter, Source = box });
            await Task.Delay(900);
            window.SaveShot(folder, $"avalonia-entry-{label}");
            // Dialogs the search opened are closed so the next entry starts on a clear screen.
            while (window.Dialogs.IsOpen)
            {
                window.Dialogs.OnKey(Key.Escape);
                await Task.Delay(200);
            }
        }
        // Leaving the screen ends the quick bill opened above.
        await screen.LeaveAsync();
    }
}
