using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Licensing;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Stratus;

namespace ZalmeVex.Till;

public static partial class TillServices
{
    /// <summary>The backups and their background work, and the upload of the outbox to Stratus.</summary>
    static partial void AddBackupAndLicence(IServiceCollection services, TillOptions options)
    {
        // Registered on every till so it can be resolved, but run as a hosted service only when
        // this till is not a client. The optional services may be null.
        services.AddSingleton(sp => new BackupWorker(sp.GetRequiredService<DatabaseBackup>(), sp.GetRequiredService<ISettingsStore>(),
            sp.GetRequiredService<IClock>(), sp.GetService<StratusOptions>(), sp.GetService<ILogger<BackupWorker>>(),
            sp.GetService<StratusClient>(), sp.GetService<EditionService>()));
        // A second till's database is the master's: the master backs it up.
        if (options.Client is null) services.AddSingleton<IHostedService>(sp => sp.GetRequiredService<BackupWorker>());

        services.AddSingleton(sp => new OutboxUploader(sp.GetRequiredService<StratusClient>(), sp.GetRequiredService<IDbBridge>(),
            AppPaths.FloorFolder, sp.GetRequiredService<StratusStatus>(), sp.GetService<ILogger<OutboxUploader>>()));
        // The upload loop runs only on a till that is not a client and not in training.
        if (options.Client is null && !options.Training) services.AddSingleton<IHostedService>(sp => new TillLoop("Stratus upload", TimeSpan.FromSeconds(30), () => TimeSpan.FromMinutes(1),
            async token =>
            {
                // The backend is checked on every pass, so switching to ERP stops uploads without
                // a restart.
                if (!sp.GetRequiredService<BackendSelection>().IsErp)
                    await sp.GetRequiredService<OutboxUploader>().RunAsync(token).ConfigureAwait(false);
            }, sp.GetService<ILogger<TillLoop>>()));
    }
}
