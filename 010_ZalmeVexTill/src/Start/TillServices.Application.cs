/*
 * Registers the till's licence gates, sales, login, floor and sync services, each as a singleton
 * built by a factory from what the container already holds. The gates feed one another:
 * DesktopLicenceGate takes the StratusLicenceGate, and EditionService, the catalog editor, phone
 * pairing and the sales gates take the desktop gate. Services that stamp work with the terminal
 * share one id through the local Terminal helper. An hourly TillLoop runs the clock sync as
 * background work.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Licensing;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Data.Stores;

namespace ZalmeVex.Till;

public static partial class TillServices
{
    /// <summary>The licence gates, the sales, login and floor services and what they share.</summary>
    static partial void AddApplication(IServiceCollection services, TillOptions options)
    {
        // Reads the id from TerminalSettings each time a factory below runs, so the Stratus gate,
        // the desktop gate, SalesService and TelemetryReport are all built with the id that
        // TerminalSettings holds.
        static Guid Terminal(IServiceProvider sp) => sp.GetRequiredService<TerminalSettings>().Id;

        // No verifying key ships, so no licence verifies: the till runs in its free mode.
        services.AddSingleton(sp => new StratusLicenceGate(sp.GetRequiredService<ISettingsStore>(), sp.GetRequiredService<IClock>(),
            sp.GetRequiredService<BusinessDay>(), Terminal(sp)));
        // secondTill is true only on a till paired with a master (options.Client set), and the
        // Stratus gate is handed in so the desktop gate can consult it.
        services.AddSingleton(sp => new DesktopLicenceGate(sp.GetRequiredService<ISettingsStore>(), sp.GetRequiredService<IDbBridge>(),
            sp.GetRequiredService<IClock>(), sp.GetRequiredService<BusinessDay>(), sp.GetRequiredService<BackendSelection>(),
            Terminal(sp), InstallIdAsync, secondTill: options.Client is not null, stratus: sp.GetRequiredService<StratusLicenceGate>()));
        services.AddSingleton(sp => new EditionService(sp.GetRequiredService<DesktopLicenceGate>(),
            sp.GetRequiredService<StratusLicenceGate>(), sp.GetRequiredService<BackendSelection>()));
        // Catalog edits reach the SQLite editor only through LicensedCatalogEditor, which holds
        // the desktop licence gate.
        services.AddSingleton<ICatalogEditor>(sp => new LicensedCatalogEditor(new SqliteCatalogEditor(sp.GetRequiredService<IDbBridge>()),
            sp.GetRequiredService<DesktopLicenceGate>()));

        services.AddSingleton(sp => new HappyHour(sp.GetRequiredService<IPriceRuleStore>(), sp.GetRequiredService<IClock>()));
        services.AddSingleton(sp => new SoldOut(sp.GetRequiredService<ISoldOutStore>(), sp.GetRequiredService<IClock>(),
            sp.GetRequiredService<BusinessDay>()));
        services.AddSingleton(sp => new ProductLookup(sp.GetRequiredService<IMasterDataStore>()));
        services.AddSingleton(sp => new PhoneScans(sp.GetRequiredService<IClock>()));
        services.AddSingleton(sp => new TableCalls(sp.GetRequiredService<ITableCallStore>(), sp.GetRequiredService<IClock>()));
        services.AddSingleton(sp => new WorkClock(sp.GetRequiredService<IWorkShiftStore>(), sp.GetRequiredService<IAuditLog>(),
            sp.GetRequiredService<IClock>(), sp.GetRequiredService<BusinessDay>()));
        // Registered by type alone; the ERP loops use this same instance, taking pull requests
        // from it and waiting on it between rounds.
        services.AddSingleton<SyncSignals>();
        services.AddSingleton<FloorSignal>();
        // A second till holds table locks on the master; its own locks name it as the device.
        services.AddSingleton(sp => new TableLocks(sp.GetRequiredService<IClock>(),
            options.Client is { } client ? client.Device : "till:local"));
        services.AddSingleton(sp => new KitchenBoard(sp.GetRequiredService<IKitchenTicketStore>(), sp.GetRequiredService<IClock>()));
        // Pairing a phone is tied to the desktop licence gate and is written to the audit log.
        services.AddSingleton(sp => new PhonePairing(sp.GetRequiredService<IPhoneStore>(), sp.GetRequiredService<IClock>(),
            sp.GetRequiredService<DesktopLicenceGate>(), sp.GetRequiredService<IAuditLog>()));
        services.AddSingleton(sp => new TradingDay(sp.GetRequiredService<BusinessDay>(), sp.GetRequiredService<IDocumentStore>(),
            sp.GetRequiredService<IClock>()));
        // Sold-out products and the licence's free lines both stop a sale.
        services.AddSingleton(sp => new SalesService(sp.GetRequiredService<IDocumentStore>(), sp.GetRequiredService<IClock>(),
            sp.GetRequiredService<IIdGenerator>(), sp.GetRequiredService<BusinessDay>(), Terminal(sp), sp.GetRequiredService<IAuditLog>(),
            new ProductGates(sp.GetRequiredService<DesktopLicenceGate>(), sp.GetRequiredService<SoldOut>()),
            sp.GetRequiredService<HappyHour>()));
        services.AddSingleton(sp => new LoginService(sp.GetRequiredService<IMasterDataStore>(), sp.GetRequiredService<IAuditLog>(),
            sp.GetRequiredService<IClock>(), sp.GetRequiredService<IUserKeyStore>()));
        services.AddSingleton(sp => new TelemetryReport(sp.GetRequiredService<IDbBridge>(), sp.GetRequiredService<IClock>(),
            sp.GetRequiredService<IIdGenerator>(), Terminal(sp)));
        services.AddSingleton(sp => new QrOrders(sp.GetRequiredService<IQrOrderStore>()));
        // ClockSync gets every registered ITimeSource and an optional logger. The TillLoop
        // registered next first calls it an hour after start, then hourly; a failed round is
        // logged and tried again the next hour.
        services.AddSingleton(sp => new ClockSync(sp.GetRequiredService<TrustedClock>(), sp.GetServices<ITimeSource>(),
            sp.GetRequiredService<ISettingsStore>(), sp.GetService<ILogger<ClockSync>>()));
        // The start-up check asks the time sources first; then once an hour.
        services.AddSingleton<IHostedService>(sp => new TillLoop("time", TimeSpan.FromHours(1), () => TimeSpan.FromHours(1),
            token => sp.GetRequiredService<ClockSync>().RunAsync(token), sp.GetService<ILogger<TillLoop>>()));
    }
}
