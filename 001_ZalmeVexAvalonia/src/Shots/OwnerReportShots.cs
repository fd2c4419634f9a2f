/*
 * Captures two report-related states: a busy notice shown while a fiscal bill prints, and the
 * open-bills flow where another user's bill is first refused and then shown in an order screen.
 * The busy notice lives only inside a using scope. The second part depends on an open bill owned
 * by user id 2 and produces no shots without one.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Application;
using ZalmeVex.Till;
using Avalonia.Input;

namespace ZalmeVex.Avalonia.Shots;

/// <summary>
/// Известувањето додека се печати фискалната сметка, па отворените
/// сметки: туѓата сметка се одбива, а потоа се прикажува само за читање.
/// </summary>
public sealed class OwnerReportShots : IShotSequence
{
    public int Order => 7;

    public async Task RunAsync(MainWindow window, string folder)
    {
        var services = window.Services;
        var dialogs = services.GetRequiredService<ITillDialogs>();
        var marko = new ZalmeVex.Core.Ports.UserInfo(1, "marko", "Марко", false, false);

        // ===== Печатење =====
        using (dialogs.Busy(window, "Се печати фискалната сметка…"))
        {
            await Task.Delay(500);
            window.SaveShot(folder, "avalonia-report-6-printing");
        }
        await Task.Delay(300);

        // ===== Отворени сметки — сметката на друг корисник =====
        var actions = new OpenBillActions(services, dialogs, marko);
        var open = await actions.LoadAsync();
        // Picks the first open bill whose owner id is 2; if there is none, both remaining shots
        // are skipped.
        var anas = open.FirstOrDefault(b => b.OwnerUserId == 2);
        if (anas is not null)
        {
            // Started without awaiting so the refusal can be captured, then closed with Escape
            // before the task is awaited.
            var asking = actions.MayOpenAsync(window, anas);
            await Task.Delay(500);
            window.SaveShot(folder, "avalonia-report-1-refused");
            window.Dialogs.OnKey(Key.Escape);
            await asking;

            var document = await services.GetRequiredService<SalesService>()
                .GetRequiredAsync(anas.Id);
            var screen = new OrderScreen(services, marko, document);
            // A bill with no table name falls back to the title "Маса".
            window.Show(screen, document.TableName ?? "Маса", marko.DisplayName);
            await Task.Delay(1200);
            window.SaveShot(folder, "avalonia-report-4-read-only");
        }
    }
}
