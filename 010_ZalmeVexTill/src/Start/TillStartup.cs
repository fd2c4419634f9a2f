using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Licensing;

namespace ZalmeVex.Till;

/// <summary>
/// The checks a till runs once before the login: it reads its licence and the day's price rules
/// and sold-out products; the slower checks (the trusted time, the fiscal device) go on after it
/// returns and say when the login's warning may have changed.
/// </summary>
public static class TillStartup
{
    public static async Task CheckAsync(IServiceProvider services, bool client, Action<string> progress,
        Action? warningChanged = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        var log = services.GetService<ILoggerFactory>()?.CreateLogger(nameof(TillStartup));

        progress("Се чита лиценцата…");
        await services.GetRequiredService<StratusLicenceGate>().RefreshAsync().ConfigureAwait(false);
        await services.GetRequiredService<DesktopLicenceGate>().RefreshAsync().ConfigureAwait(false);

        progress("Се читаат попустите и распродадените производи…");
        await services.GetRequiredService<HappyHour>().LoadAsync().ConfigureAwait(false);
        await services.GetRequiredService<SoldOut>().LoadAsync().ConfigureAwait(false);

        // The slow checks do not hold the login up.
        _ = Task.Run(async () =>
        {
            try
            {
                await SlowChecksAsync(services, log).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                log?.LogWarning(ex, "Start-up check failed");
            }
            warningChanged?.Invoke();
        });
    }

    private static async Task SlowChecksAsync(IServiceProvider services, ILogger? log)
    {
        var time = await services.GetRequiredService<ClockSync>().RunAsync().ConfigureAwait(false);
        log?.LogInformation("Time: {Source}, off by {Offset}", time.Source, time.Offset);
    }
}
