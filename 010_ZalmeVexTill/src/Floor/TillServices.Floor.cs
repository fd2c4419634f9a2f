using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Till;

public static partial class TillServices
{
    /// <summary>The floor's services: who works the till, the training switch, removing tables and
    /// sections, and the open bills on a table.</summary>
    static partial void AddFloor(IServiceCollection services, TillOptions options)
    {
        services.AddSingleton<ICurrentEmployee>(sp => new LoggedInEmployee(sp.GetRequiredService<LoginService>(),
            sp.GetRequiredService<IAuditLog>()));
        services.AddSingleton<ITrainingMode>(_ => new TillTrainingMode(options));
        services.AddSingleton<IMasterDataDeleter>(sp => new MasterDataDeleter(sp.GetRequiredService<ITableConfigStore>(),
            sp.GetService<IFloorPlanStore>(), sp.GetService<ITableStateStore>()));
        services.AddSingleton<IOrderSplitStore>(sp => new OpenBillsOnTables(sp.GetRequiredService<IDocumentStore>()));
    }
}
