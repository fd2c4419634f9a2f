using Microsoft.Extensions.DependencyInjection;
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
    }
}
