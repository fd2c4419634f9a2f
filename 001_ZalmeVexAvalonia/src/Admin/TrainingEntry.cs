using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>
/// Вклучување и исклучување на обуката на касата.
/// </summary>
public static class TrainingEntry
{
    [AdminEntry("training")]
    public static async Task OpenAsync(AdminContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Once on, the only action is to end training. Both paths restart the till in the new mode
        // instead of switching live.
        if (IsOn(context.Services))
        {
            if (await TrainingCopy.AskEndAsync(null, context.Dialogs)) Restart(false);
            return;
        }
        if (await TrainingCopy.StartAsync(null, context.Services, context.Dialogs, context.User)) Restart(true);
    }

    /// <summary>
    /// A missing TillOptions counts as not in training.
    /// </summary>
    public static bool IsOn(IServiceProvider services) => services.GetService<TillOptions>() is { Training: true };

    public static void Restart(bool training) => TillRestart.Restart(training);

    /// <summary>
    /// Додека касата е во обука, секоја минута проверува дали работниот ден истекол; тогаш известува
    /// и ја рестартира касата вистински. Враќа <c>null</c> ако обуката не е вклучена.
    /// </summary>
    public static IDisposable? Watch(IServiceProvider services, ITillDialogs dialogs)
    {
        ArgumentNullException.ThrowIfNull(services);
        if (!IsOn(services)) return null;

        BusinessDay businessDay = services.GetRequiredService<BusinessDay>();
        IClock clock = services.GetRequiredService<IClock>();
        return DispatcherTimer.Run(() =>
        {
            // Returning true keeps the timer ticking. Returning false stops it after the first
            // expiry, so the notice and the restart happen only once.
            if (!TrainingCopy.Expired(businessDay, clock)) return true;
            // The end is fire-and-forget so the timer callback stays synchronous. The restart
            // waits for the user to close the notice.
            _ = End();
            return false;

            async Task End()
            {
                await dialogs.InformAsync(null, "Работниот ден заврши. Касата излегува од обуката и ќе работи вистински.");
                Restart(false);
            }
        }, TimeSpan.FromMinutes(1));
    }
}
