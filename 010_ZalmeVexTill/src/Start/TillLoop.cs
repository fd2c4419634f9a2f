using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ZalmeVex.Till;

/// <summary>
/// One piece of the till's background work, run by the host: <c>work</c> runs after
/// <c>firstDelay</c> and then again each time <c>wait</c> returns (by default after
/// <c>interval</c>). A failed round is logged and the loop goes on.
/// </summary>
public sealed class TillLoop(string name, TimeSpan firstDelay, Func<TimeSpan> interval, Func<CancellationToken, Task> work,
    ILogger? log = null, Func<TimeSpan, CancellationToken, Task>? wait = null) : BackgroundService
{
    public string Name => name;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var pause = wait ?? ((time, token) => Task.Delay(time, token));
        try
        {
            await Task.Delay(firstDelay, stoppingToken).ConfigureAwait(false);
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await work(stoppingToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
                {
                    log?.LogWarning(ex, "Background work {Name} failed; tried again later", name);
                }
                await pause(interval(), stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // The host is stopping.
        }
    }
}
