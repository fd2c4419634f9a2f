using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Web;
using ZalmeVex.Web.Till;

namespace ZalmeVex.Till;

public static partial class TillServices
{
    /// <summary>What the phones' server and the second tills share with this till, and the server itself.</summary>
    static partial void AddPhones(IServiceCollection services, TillOptions options)
    {
        services.AddSingleton<PulseAccess>();
        services.AddSingleton(sp => new PhoneServerLog(sp.GetRequiredService<ILoggerFactory>().CreateLogger("Phones")));
        services.AddSingleton(sp => new TillPulseState(sp.GetRequiredService<FloorSignal>(), sp.GetRequiredService<TableLocks>(),
            sp.GetRequiredService<KitchenBoard>()));
        services.AddSingleton(sp =>
        {
            var terminal = sp.GetRequiredService<TerminalSettings>();
            return new TillHostInfo(terminal.Name, MigrationRunner.NewestVersion, terminal.Id);
        });
        services.AddSingleton(sp => new PhoneService(sp, sp.GetService<ILogger<PhoneService>>()));
        services.AddSingleton<IHostedService>(sp => sp.GetRequiredService<PhoneService>());
        // The phone server runs on the master or a till of its own: the pulse tunnel follows its setting there.
        if (options.Client is not null) return;
        services.AddSingleton(sp => new PulseTunnel(sp.GetRequiredService<ISettingsStore>(), sp.GetRequiredService<PulseAccess>()));
        services.AddSingleton<IHostedService>(sp => new TillLoop("pulse tunnel", TimeSpan.FromSeconds(2), () => TimeSpan.FromSeconds(10),
            token => sp.GetRequiredService<PulseTunnel>().RunAsync(token), sp.GetService<ILogger<TillLoop>>()));
    }
}
