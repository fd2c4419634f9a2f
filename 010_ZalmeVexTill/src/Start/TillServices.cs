using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Data.Reports;
using ZalmeVex.Data.Stores;

namespace ZalmeVex.Till;

/// <summary>
/// Registers every service the till's screens, dialogs and admin pages and the phone server
/// resolve, and the background work as hosted services (the host starts them only where Program
/// turns background work on). A master till or a till of its own works on its database file (the
/// training copy in training); a second till works on the master's database through
/// <see cref="MasterBridge"/> and keeps only its own device settings locally.
/// </summary>
public static partial class TillServices
{
    /// <summary>Whether cash is collected in whole denars ("0" or "false" rounds to the deni).</summary>
    public const string CashRoundingKey = "cash.whole_denars";

    public static IServiceCollection AddTill(IServiceCollection services, TillOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        services.AddSingleton(options);
        // The till reads its time through the clock that the trusted time sources put right.
        services.AddSingleton<TrustedClock>();
        services.AddSingleton<IClock>(sp => sp.GetRequiredService<TrustedClock>());
        services.AddSingleton<IIdGenerator, UuidV7Generator>();
        services.AddSingleton(_ => SecretProtector.ForThisMachine());
        services.AddSingleton(_ => new HttpClient { Timeout = TimeSpan.FromSeconds(30) });

        AddDatabase(services, options);
        AddStores(services);
        AddApplication(services, options);
        AddDevices(services, options);
        AddStratus(services, options);
        AddErp(services, options);
        AddPhones(services, options);
        AddOrdering(services, options);
        AddFloor(services, options);
        AddStaff(services, options);
        AddAdmin(services, options);
        AddBackupAndLicence(services, options);
        AddSecondTill(services, options);
        AddHardware(services, options);
        return services;
    }

    // Each part below lives in its own file, TillServices.<Part>.cs; a part whose file is not
    // written yet registers nothing.
    static partial void AddApplication(IServiceCollection services, TillOptions options);
    static partial void AddDevices(IServiceCollection services, TillOptions options);
    static partial void AddStratus(IServiceCollection services, TillOptions options);
    static partial void AddErp(IServiceCollection services, TillOptions options);
    static partial void AddPhones(IServiceCollection services, TillOptions options);
    // The Till's own groups, one file each: ordering (ParkedReceipts, KitchenSlips), the floor
    // (ICurrentEmployee, ITrainingMode, IMasterDataDeleter, IOrderSplitStore), staff, admin, backup
    // and licence (BackupWorker, OutboxUploader), the second till (MasterPulse) and
    // hardware (FiscalDeviceCheck, FiscalCashService), with their background work.
    static partial void AddOrdering(IServiceCollection services, TillOptions options);
    static partial void AddFloor(IServiceCollection services, TillOptions options);
    static partial void AddStaff(IServiceCollection services, TillOptions options);
    static partial void AddAdmin(IServiceCollection services, TillOptions options);
    static partial void AddBackupAndLicence(IServiceCollection services, TillOptions options);
    static partial void AddSecondTill(IServiceCollection services, TillOptions options);
    static partial void AddHardware(IServiceCollection services, TillOptions options);
    static partial void AddMasterBridge(IServiceCollection services, TillOptions options);

    /// <summary>The database, its settings, the till's own row and the business day.</summary>
    private static void AddDatabase(IServiceCollection services, TillOptions options)
    {
        // The till's own file: the database of a master or a till of its own, only the device
        // settings of a second till.
        services.AddSingleton(sp => new LocalBridge(options.Training ? AppPaths.TrainingDatabaseFile : AppPaths.DatabaseFile,
            sp.GetService<ILogger<LocalBridge>>()));
        if (options.Client is null)
            services.AddSingleton<IDbBridge>(sp => sp.GetRequiredService<LocalBridge>());
        else
            AddMasterBridge(services, options);

        services.AddSingleton(sp => new MigrationRunner(sp.GetRequiredService<IDbBridge>()));
        services.AddSingleton(sp => new DatabaseBackup(sp.GetRequiredService<IDbBridge>(), AppPaths.BackupFolder,
            sp.GetService<ILogger<DatabaseBackup>>()));
        services.AddSingleton<ISettingsStore>(sp =>
        {
            var bridge = sp.GetRequiredService<IDbBridge>();
            ISettingsStore store = options.Client is null
                ? new SqliteSettingsStore(bridge)
                : new SplitSettingsStore(LocalSettings.OpenAsync(sp.GetRequiredService<LocalBridge>()).GetAwaiter().GetResult(),
                    new SqliteSettingsStore(bridge));
            return new ProtectedSettingsStore(store, sp.GetRequiredService<ISecretProtector>());
        });
        // Read after the migrations: a second till takes the master's row under its own id and name.
        services.AddSingleton(sp =>
        {
            var terminal = TerminalSettings.LoadAsync(sp.GetRequiredService<IDbBridge>()).GetAwaiter().GetResult();
            return options.Client is { } client ? terminal.ForClient(client.DeviceId, client.Name) : terminal;
        });
        services.AddSingleton(sp => new BusinessDay(sp.GetRequiredService<TerminalSettings>().BusinessDayStart));
        services.AddSingleton(sp => new CashRounding(CashRounding.Parse(
            sp.GetRequiredService<ISettingsStore>().GetAsync(CashRoundingKey).GetAwaiter().GetResult())));
        services.AddSingleton(sp =>
        {
            var backend = new BackendSelection();
            backend.LoadAsync(sp.GetRequiredService<ISettingsStore>()).GetAwaiter().GetResult();
            return backend;
        });
    }

    /// <summary>The stores over the database.</summary>
    private static void AddStores(IServiceCollection services)
    {
        static IDbBridge Db(IServiceProvider sp) => sp.GetRequiredService<IDbBridge>();
        static IIdGenerator Ids(IServiceProvider sp) => sp.GetRequiredService<IIdGenerator>();
        static IClock Clock(IServiceProvider sp) => sp.GetRequiredService<IClock>();
        static Guid Terminal(IServiceProvider sp) => sp.GetRequiredService<TerminalSettings>().Id;

        services.AddSingleton<IMasterDataStore>(sp => new SqliteMasterDataStore(Db(sp)));
        services.AddSingleton<IDocumentStore>(sp =>
        {
            var terminal = sp.GetRequiredService<TerminalSettings>();
            return new SqliteDocumentStore(Db(sp), Ids(sp), terminal.Vertical, Clock(sp), () => terminal.Vertical);
        });
        services.AddSingleton<IDayMessageStore>(sp => new SqliteDayMessageStore(Db(sp), Ids(sp), Clock(sp)));
        services.AddSingleton<ITableStateStore>(sp => new SqliteTableStateStore(Db(sp), Clock(sp)));
        services.AddSingleton<IFloorPlanStore>(sp => new SqliteFloorPlanStore(Db(sp), Ids(sp)));
        services.AddSingleton<IFloorBackupStore>(sp => new SqliteFloorBackupStore(Db(sp), Ids(sp)));
        services.AddSingleton<ITableConfigStore>(sp => new SqliteTableConfigStore(Db(sp), Ids(sp)));
        services.AddSingleton<IShiftStore>(sp => new SqliteShiftStore(Db(sp), sp.GetService<CashRounding>()));
        services.AddSingleton<ISlipFailureStore>(sp => new SqliteSlipFailureStore(Db(sp)));
        services.AddSingleton<IButtonLookEditor>(sp => new SqliteButtonLookEditor(Db(sp), AppPaths.ImagesFolder));
        services.AddSingleton<ITableCallStore>(sp => new SqliteTableCallStore(Db(sp), Ids(sp)));
        services.AddSingleton<ISoldOutStore>(sp => new SqliteSoldOutStore(Db(sp)));
        services.AddSingleton<ICustomerStore>(sp => new SqliteCustomerStore(Db(sp), Ids(sp), Clock(sp)));
        services.AddSingleton<IGuestPromotionStore>(sp => new SqliteGuestPromotionStore(Db(sp), Ids(sp)));
        services.AddSingleton<IPhoneStore>(sp => new SqlitePhoneStore(Db(sp)));
        services.AddSingleton(sp => new SqliteStationStore(Db(sp)));
        services.AddSingleton<IStationStore>(sp => sp.GetRequiredService<SqliteStationStore>());
        services.AddSingleton<IStationEditor>(sp => sp.GetRequiredService<SqliteStationStore>());
        services.AddSingleton<IPriceRuleStore>(sp => new SqlitePriceRuleStore(Db(sp), Ids(sp)));
        services.AddSingleton<IStaffEditor>(sp => new SqliteStaffEditor(Db(sp)));
        services.AddSingleton<IPrintJobStore>(sp => new SqlitePrintJobStore(Db(sp), Ids(sp), Clock(sp), Terminal(sp)));
        services.AddSingleton<IUserKeyStore>(sp => new SqliteUserKeyStore(Db(sp)));
        services.AddSingleton<IKitchenTicketStore>(sp => new SqliteKitchenTicketStore(Db(sp)));
        services.AddSingleton<IAuditLog>(sp => new SqliteAuditLog(Db(sp), Ids(sp), Clock(sp), Terminal(sp)));
        services.AddSingleton(sp => new SqliteModifierStore(Db(sp)));
        services.AddSingleton<IModifierStore>(sp => sp.GetRequiredService<SqliteModifierStore>());
        services.AddSingleton<IModifierEditor>(sp => sp.GetRequiredService<SqliteModifierStore>());
        services.AddSingleton<IQuickLayoutStore>(sp => new SqliteQuickLayoutStore(Db(sp)));
        services.AddSingleton<IFavouriteProducts>(sp => new SqliteFavouriteProducts(Db(sp), sp.GetRequiredService<IQuickLayoutStore>()));
        services.AddSingleton<IProductMenuStore>(sp => new SqliteProductMenuStore(Db(sp)));
        services.AddSingleton<IQrOrderStore>(sp => new SqliteQrOrderStore(Db(sp)));
        services.AddSingleton<IWorkShiftStore>(sp => new SqliteWorkShiftStore(Db(sp), Ids(sp)));
        services.AddSingleton(sp => new DayReportService(Db(sp)));
        services.AddSingleton(sp => new SupervisorReports(Db(sp)));
        services.AddSingleton(sp => new CashSettlementService(Db(sp), Ids(sp), Clock(sp), sp.GetRequiredService<DayReportService>(),
            sp.GetService<CashRounding>()));
        services.AddSingleton(sp => new ClosureCheck(Db(sp), sp.GetRequiredService<BusinessDay>(), Clock(sp)));
    }

    /// <summary>This installation's permanent mark, kept under the data root and made on first use.</summary>
    internal static async Task<string> InstallIdAsync(CancellationToken cancellationToken)
    {
        var file = Path.Combine(AppPaths.Root, "install.id");
        if (File.Exists(file) && (await File.ReadAllTextAsync(file, cancellationToken).ConfigureAwait(false)).Trim() is { Length: > 0 } id)
            return id;
        id = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(AppPaths.Root);
        await File.WriteAllTextAsync(file, id, cancellationToken).ConfigureAwait(false);
        return id;
    }

    /// <summary>This computer's mark: a hash of its machine id, never the id itself.</summary>
    internal static string PcHash() =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(SecretProtector.MachineId()))).ToLowerInvariant();
}
