/*
 * Registers the ordering services as singletons: kitchen slips built from their stores, the round
 * printer resolved to that same slips instance, and the parked receipts.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;
using ZalmeVex.Printing;

namespace ZalmeVex.Till;

public static partial class TillServices
{
    /// <summary>
    /// The options go unused, so every till registers ordering the same way.
    /// </summary>
    static partial void AddOrdering(IServiceCollection services, TillOptions options) => services.AddTillOrdering();

    /// <summary>The kitchen slips (also the phones' round printer) and the parked receipts.</summary>
    public static IServiceCollection AddTillOrdering(this IServiceCollection services)
    {
        // The kitchen board is optional: GetService passes null when none is registered.
        services.AddSingleton(sp => new KitchenSlips(sp.GetRequiredService<SlipService>(), sp.GetRequiredService<IStationStore>(),
            sp.GetRequiredService<IMasterDataStore>(), sp.GetRequiredService<ISettingsStore>(),
            sp.GetRequiredService<ISlipFailureStore>(), sp.GetRequiredService<IIdGenerator>(), sp.GetRequiredService<IClock>(),
            sp.GetService<KitchenBoard>()));
        // Resolving through KitchenSlips makes the phones' round printer share one instance with
        // the kitchen slips.
        services.AddSingleton<IRoundPrinter>(sp => sp.GetRequiredService<KitchenSlips>());
        services.AddSingleton(sp => new ParkedReceipts(sp.GetRequiredService<SalesService>(), sp.GetRequiredService<IDocumentStore>()));
        return services;
    }
}
