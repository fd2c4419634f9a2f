using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Erp;

namespace ZalmeVex.Till;

public static partial class TillServices
{
    /// <summary>The ERP back office, for a till whose backend is the ERP: its client, the pull, the upload and the doorbell.</summary>
    static partial void AddErp(IServiceCollection services, TillOptions options)
    {
        services.AddSingleton(sp =>
        {
            var erp = new ErpOptions { TillId = sp.GetRequiredService<TerminalSettings>().Id.ToString(), AppVersion = AppBuild.Version };
            erp.LoadAsync(sp.GetRequiredService<ISettingsStore>()).GetAwaiter().GetResult();
            return erp;
        });
        services.AddSingleton(sp => new ErpClient(sp.GetRequiredService<HttpClient>(), sp.GetRequiredService<ErpOptions>()));
        services.AddSingleton(sp => new ErpMasterDataSync(sp.GetRequiredService<ErpClient>(), sp.GetRequiredService<IDbBridge>(),
            sp.GetService<ILogger<ErpMasterDataSync>>(), sp.GetRequiredService<HappyHour>()));
        services.AddSingleton(sp => new ErpOutboxUploader(sp.GetRequiredService<ErpClient>(), sp.GetRequiredService<IDbBridge>(),
            sp.GetRequiredService<IClock>(), sp.GetService<ILogger<ErpOutboxUploader>>()));
        services.AddSingleton(sp => new ErpDoorbell(sp.GetRequiredService<ErpOptions>(), sp.GetRequiredService<SyncSignals>(),
            sp.GetService<ILogger<ErpDoorbell>>()));

        // On an ERP till that owns its database: the pull (woken early by the doorbell or a save),
        // the upload and the doorbell.
        if (options.Client is not null) return;
        services.AddSingleton<IHostedService>(sp => new TillLoop("ERP pull", TimeSpan.FromSeconds(10),
            () => sp.GetRequiredService<ErpOptions>().PullInterval, async token =>
            {
                if (!await ErpReadyAsync(sp, token).ConfigureAwait(false)) return;
                var parts = sp.GetRequiredService<SyncSignals>().TakePull(out var wanted) ? wanted : null;
                await sp.GetRequiredService<ErpMasterDataSync>().RunAsync(parts, cancellationToken: token).ConfigureAwait(false);
            }, sp.GetService<ILogger<TillLoop>>(), async (time, token) =>
            {
                if (sp.GetRequiredService<BackendSelection>().IsErp) await sp.GetRequiredService<SyncSignals>().WaitAsync(time, token).ConfigureAwait(false);
                else await Task.Delay(time, token).ConfigureAwait(false);
            }));
        // Training bills are practice: they never reach the back office.
        if (!options.Training)
        {
            services.AddSingleton<IHostedService>(sp => new TillLoop("ERP upload", TimeSpan.FromSeconds(20), () => TimeSpan.FromMinutes(1),
                async token =>
                {
                    // What the ERP accepts decides where closures go; a failed question leaves it unknown (null).
                    if (await ErpReadyAsync(sp, token).ConfigureAwait(false))
                        await sp.GetRequiredService<ErpOutboxUploader>().RunAsync(
                            (await sp.GetRequiredService<ErpClient>().GetInfoAsync(token).ConfigureAwait(false)).Value, token).ConfigureAwait(false);
                }, sp.GetService<ILogger<TillLoop>>()));
        }
        services.AddSingleton<IHostedService>(sp => new TillLoop("ERP doorbell", TimeSpan.FromSeconds(5), () => TimeSpan.FromSeconds(30),
            async token =>
            {
                if (await ErpReadyAsync(sp, token).ConfigureAwait(false))
                    await sp.GetRequiredService<ErpDoorbell>().RunAsync(token).ConfigureAwait(false);
            }, sp.GetService<ILogger<TillLoop>>()));
    }

    /// <summary>Whether this till works with the ERP and its address and key are set (read afresh).</summary>
    private static async Task<bool> ErpReadyAsync(IServiceProvider sp, CancellationToken token)
    {
        var settings = sp.GetRequiredService<ISettingsStore>();
        var backend = sp.GetRequiredService<BackendSelection>();
        await backend.LoadAsync(settings, token).ConfigureAwait(false);
        if (!backend.IsErp) return false;
        var erp = sp.GetRequiredService<ErpOptions>();
        await erp.LoadAsync(settings, token).ConfigureAwait(false);
        return erp.IsConfigured;
    }
}
