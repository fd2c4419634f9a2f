/*
 * Opens the supervisor PIN prompt through ITillDialogs and shoots it for the manual. It then sends
 * Escape to the current dialog layer and waits for the prompt to finish.
 */
using Avalonia.Input;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Shots;

/// <summary>The supervisor PIN prompt, shot for the manual and closed again.</summary>
public sealed class ManualShots : IShotSequence
{
    public int Order => 200;

    public async Task RunAsync(MainWindow window, string folder)
    {
        ArgumentNullException.ThrowIfNull(window);
        var layer = ZalmeVex.Avalonia.Dialogs.DialogLayer.Current;
        var dialogs = window.Services.GetRequiredService<ITillDialogs>();

        var asking = dialogs.SupervisorAsync(window, prompt: "Потврди со ПИН на супервизор");
        await Task.Delay(500);
        window.SaveShot(folder, "manual-pin");
        // Escape goes to DialogLayer.Current, captured before the prompt opened, rather than to
        // window.Dialogs.
        layer.OnKey(Key.Escape);
        await asking;
        await Task.Delay(200);
    }
}
