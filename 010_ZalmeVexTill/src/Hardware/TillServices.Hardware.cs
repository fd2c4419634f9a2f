/*
 * Registers the fiscal device check and the fiscal cash service as singletons, each built on first
 * request from services in the container.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Till;

public static partial class TillServices
{
    /// <summary>The fiscal device's check and its money that is not a sale.</summary>
    static partial void AddHardware(IServiceCollection services, TillOptions options)
    {
        services.AddSingleton(sp => new FiscalDeviceCheck(sp.GetRequiredService<IFiscalDevice>()));
        // A missing audit log is passed as null; any other missing service throws on first
        // resolution.
        services.AddSingleton(sp => new FiscalCashService(sp.GetRequiredService<IFiscalDevice>(), sp.GetService<IAuditLog>(),
            sp.GetRequiredService<IDbBridge>(), sp.GetRequiredService<TradingDay>(), sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<IClock>()));
    }
}
