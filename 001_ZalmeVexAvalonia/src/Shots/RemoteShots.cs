/*
 * Shoots the remote support page and the support-session banner, at the window's current width and
 * at 1024. The page is opened through its entry point and shot after 1.5 s. It is then closed by
 * pressing Enter, or Escape when Enter is not handled, until no dialog is open, and only then is
 * the open task awaited. The banner is attached to the window and shown for its shots. The finally
 * blocks restore the width, hide the banner and take it off its parent panel even if a step
 * throws.
 */
using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Admin;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;
using System;
using System.Threading.Tasks;

namespace ZalmeVex.Avalonia.Shots;

public sealed class RemoteShots : IShotSequence
{
    public int Order => 65;

    public async Task RunAsync(MainWindow window, string folder)
    {
        var user = new UserInfo(3, "goran", "Горан", true, true);
        var services = window.Services;
        var context = new AdminContext(services, user, services.GetRequiredService<ITillDialogs>());

        var screen = new AdminScreen(services, user);
        window.Show(screen, "Администрација", user.DisplayName);
        await Task.Delay(500);

        // Every page shot waits 1500 ms before saving.
        async Task Shot(string name) { await Task.Delay(1500); window.SaveShot(folder, $"avalonia-remote-{name}"); }

        // The remote support page, closed again through the dialog layer.
        async Task Show(string name)
        {
            // The opening task is awaited only after its dialogs are closed, since it completes
            // only when they are gone.
            var opening = RemoteSupportEntry.OpenAsync(context);
            await Shot(name);
            while (window.Dialogs.IsOpen)
            {
                if (!window.Dialogs.OnKey(global::Avalonia.Input.Key.Enter)) window.Dialogs.OnKey(global::Avalonia.Input.Key.Escape);
                await Task.Delay(150);
            }
            await opening;
        }

        await Show("page");

        // The support session banner, removed again afterwards.
        var banner = RemoteSupportBanner.Attach(window);
        try
        {
            // The banner is shown with a time three hours ahead and the text passed in, then given
            // 400 ms to fade in.
            banner.Show(true, DateTime.Now.AddHours(3), "Игор");
            await Task.Delay(400);            // the strip fades in
            window.SaveShot(folder, "avalonia-remote-banner");

            var width = window.Width;
            window.Width = 1024;
            await Task.Delay(600);
            try
            {
                window.SaveShot(folder, "avalonia-remote-banner-1024");
                // The banner is hidden before the narrow page shot, so that shot shows the page
                // alone.
                banner.Show(false, null, string.Empty);
                await Show("page-1024");
            }
            finally
            {
                window.Width = width;
                await Task.Delay(400);
            }
        }
        finally
        {
            banner.Show(false, null, string.Empty);
            // The banner is removed only when its parent is a Panel. Otherwise it stays attached,
            // hidden.
            if (banner.Parent is Panel host)
            {
                host.Children.Remove(banner);
            }
        }
    }
}
