/*
 * Registers the Stratus back-office client and everything that works through it as singletons,
 * then adds timed loops as hosted services. StratusOptions is built once from the settings store
 * and shared by the client, the checks and the time source. Each sync round reloads those options
 * and copies whether Stratus is configured into StratusStatus, which also holds the time of the
 * last full pull. The pull and QR-order loops are registered only when the till owns its database
 * (options.Client is null); the licence, telemetry and update loops are registered on every till.
 * The QR order sync builds its menu through QrMenuAsync and reads pictures through ProductPicture.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Licensing;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Stratus;

namespace ZalmeVex.Till;

public static partial class TillServices
{
    /// <summary>
    /// The Stratus back office: its client over the settings' address and key, the syncs, the
    /// licence and plan checks, telemetry and the time source.
    /// </summary>
    static partial void AddStratus(IServiceCollection services, TillOptions options)
    {
        // These helpers keep each factory short. Every service is a singleton, so all the syncs
        // share one client, one database bridge and one terminal id.
        static StratusClient Client(IServiceProvider sp) => sp.GetRequiredService<StratusClient>();
        static IDbBridge Db(IServiceProvider sp) => sp.GetRequiredService<IDbBridge>();
        static Guid Terminal(IServiceProvider sp) => sp.GetRequiredService<TerminalSettings>().Id;

        services.AddSingleton(sp =>
        {
            // The machine is identified by PcHash, not its raw id. The role comes from the
            // terminal row, so TerminalSettings is resolved before these options.
            var stratus = new StratusOptions
            {
                MachineId = PcHash(),
                AppVersion = AppBuild.Version,
                Role = sp.GetRequiredService<TerminalSettings>().Role,
            };
            // The factory is synchronous, so the first resolve blocks on the settings load. Later
            // edits reach this instance only when SyncStratusAsync calls LoadAsync again.
            stratus.LoadAsync(sp.GetRequiredService<ISettingsStore>()).GetAwaiter().GetResult();
            return stratus;
        });
        services.AddSingleton(sp => new StratusClient(sp.GetRequiredService<HttpClient>(), sp.GetRequiredService<StratusOptions>(),
            sp.GetService<ILogger<StratusClient>>()));
        // IsConfigured is set here once, then refreshed on each sync round. Readers of
        // StratusStatus therefore see the setting as of the last round.
        services.AddSingleton(sp => new StratusStatus { IsConfigured = sp.GetRequiredService<StratusOptions>().IsConfigured });
        services.AddSingleton(sp => new ButtonImageSync(Client(sp), Db(sp), AppPaths.ImagesFolder, sp.GetService<ILogger<ButtonImageSync>>()));
        services.AddSingleton(sp => new PriceRuleSync(Client(sp), Db(sp), sp.GetRequiredService<IIdGenerator>(),
            sp.GetRequiredService<HappyHour>(), sp.GetService<ILogger<PriceRuleSync>>()));
        services.AddSingleton(sp => new StationSync(Client(sp), Db(sp)));
        services.AddSingleton(sp => new ModifierSync(Client(sp), Db(sp)));
        services.AddSingleton(sp => new GuestPromotionSync(Client(sp), sp.GetRequiredService<IGuestPromotionStore>(),
            sp.GetService<ILogger<GuestPromotionSync>>()));
        services.AddSingleton(sp => new InvoiceHeaderSync(Client(sp), sp.GetRequiredService<ISettingsStore>(), sp.GetRequiredService<IClock>(),
            sp.GetService<ILogger<InvoiceHeaderSync>>()));
        // MasterDataSync gets every part-sync, so one RunAsync call can drive them all or only the
        // parts it is given.
        services.AddSingleton(sp => new MasterDataSync(Client(sp), Db(sp), sp.GetRequiredService<ButtonImageSync>(),
            sp.GetService<ILogger<MasterDataSync>>(), sp.GetRequiredService<PriceRuleSync>(), sp.GetRequiredService<StationSync>(),
            sp.GetRequiredService<ModifierSync>(), sp.GetRequiredService<GuestPromotionSync>(), sp.GetRequiredService<InvoiceHeaderSync>()));
        services.AddSingleton(sp => new CatalogueMigration(Client(sp), Db(sp), AppPaths.ImagesFolder, sp.GetService<ILogger<CatalogueMigration>>()));
        services.AddSingleton(sp => new FloorPlanRestore(Client(sp), sp.GetRequiredService<IFloorBackupStore>(), AppPaths.FloorFolder,
            sp.GetService<ILogger<FloorPlanRestore>>()));
        services.AddSingleton(sp => new LicenceCheck(Client(sp), sp.GetRequiredService<StratusOptions>(),
            sp.GetRequiredService<DesktopLicenceGate>(), Terminal(sp), sp.GetService<ILogger<LicenceCheck>>()));
        services.AddSingleton(sp => new StratusPlanCheck(Client(sp), sp.GetRequiredService<StratusOptions>(),
            sp.GetRequiredService<StratusLicenceGate>(), sp.GetRequiredService<EditionService>(), Terminal(sp),
            sp.GetService<ILogger<StratusPlanCheck>>()));
        services.AddSingleton(sp => new DesktopLicenceCheck(sp.GetRequiredService<HttpClient>(), sp.GetRequiredService<ISettingsStore>(),
            sp.GetRequiredService<DesktopLicenceGate>(), Terminal(sp), PcHash(), sp.GetService<ILogger<DesktopLicenceCheck>>()));
        services.AddSingleton(sp => new QrActivationClient(sp.GetRequiredService<HttpClient>(), sp.GetRequiredService<ISettingsStore>(),
            sp.GetRequiredService<DesktopLicenceGate>(), Terminal(sp), PcHash(), sp.GetService<ILogger<QrActivationClient>>()));
        services.AddSingleton(sp => new TelemetryUploader(sp.GetRequiredService<HttpClient>(), Db(sp), sp.GetRequiredService<ISettingsStore>(),
            sp.GetService<ILogger<TelemetryUploader>>()));
        services.AddSingleton<ITimeSource>(sp => new StratusTimeSource(Client(sp), sp.GetRequiredService<StratusOptions>()));
        services.AddSingleton(sp => new UpdateQuestion(Client(sp), sp.GetRequiredService<StratusOptions>(),
            sp.GetRequiredService<BackendSelection>(), sp.GetRequiredService<ISettingsStore>(), sp.GetRequiredService<HttpClient>()));
        services.AddSingleton<RemoteSupportBell>();
        // Stratus (or the public endpoint) answers whether a newer version may be installed.
        services.AddSingleton(sp => new UpdateService(sp.GetRequiredService<ISettingsStore>(), sp.GetRequiredService<HttpClient>(),
            sp.GetRequiredService<IDocumentStore>(), sp.GetRequiredService<UpdateQuestion>().AskAsync,
            Path.Combine(AppPaths.Root, "updates")));

        // QR ordering from the tables: the menu goes up, the guests' orders come in, while the
        // edition allows it.
        services.AddSingleton(sp => new QrOrderSync(Client(sp), sp.GetRequiredService<QrOrders>(), token => QrMenuAsync(sp, token),
            ProductPicture, sp.GetRequiredService<ISettingsStore>(), sp.GetService<ILogger<QrOrderSync>>())
        {
            Allowed = () => sp.GetRequiredService<EditionService>().Allows(Feature.QrOrdering),
        });

        // The background work: the pull each sync interval (sooner when a save asks for it) and
        // QR orders on the till that owns the database (a second till's is the master's; the
        // outbox upload is AddBackupAndLicence's), the licence and plan checks, telemetry and the
        // update question.
        if (options.Client is null)
        {
            // The first round runs after 3 seconds, then rounds are at most a minute apart. With a
            // non-ERP backend, the custom wait lets a save wake the loop early through
            // SyncSignals. With ERP, the loop only sleeps, because SyncStratusAsync returns at
            // once there.
            services.AddSingleton<IHostedService>(sp => new TillLoop("Stratus sync", TimeSpan.FromSeconds(3),
                () => TimeSpan.FromMinutes(1), token => SyncStratusAsync(sp, token),
                sp.GetService<ILogger<TillLoop>>(), async (time, token) =>
                {
                    if (sp.GetRequiredService<BackendSelection>().IsErp) await Task.Delay(time, token).ConfigureAwait(false);
                    else await sp.GetRequiredService<SyncSignals>().WaitAsync(time, token).ConfigureAwait(false);
                }));
            // The Stratus and ERP conditions are checked on every round, so turning Stratus on or
            // leaving ERP takes effect without a restart. options.Training is fixed for the life
            // of the process.
            services.AddSingleton<IHostedService>(sp => new TillLoop("QR orders", TimeSpan.FromSeconds(30), () => TimeSpan.FromMinutes(1),
                async token =>
                {
                    // Guests' real orders are not taken into a training copy.
                    if (!options.Training && sp.GetRequiredService<StratusOptions>().IsConfigured
                        && !sp.GetRequiredService<BackendSelection>().IsErp)
                        await sp.GetRequiredService<QrOrderSync>().RunAsync(token).ConfigureAwait(false);
                }, sp.GetService<ILogger<TillLoop>>()));
        }
        // The desktop licence check runs on every round. The plan check runs only while Stratus is
        // configured, and only after the desktop check has completed without throwing.
        services.AddSingleton<IHostedService>(sp => new TillLoop("licence", TimeSpan.FromMinutes(1), () => DesktopLicenceCheck.Interval,
            async token =>
            {
                await sp.GetRequiredService<DesktopLicenceCheck>().RunAsync(token).ConfigureAwait(false);
                if (sp.GetRequiredService<StratusOptions>().IsConfigured)
                    await sp.GetRequiredService<StratusPlanCheck>().RunAsync(token).ConfigureAwait(false);
            }, sp.GetService<ILogger<TillLoop>>()));
        // The day's usage report is queued, then sent with any that still wait.
        services.AddSingleton<IHostedService>(sp => new TillLoop("telemetry", TimeSpan.FromMinutes(2), () => TimeSpan.FromDays(1),
            async token =>
            {
                // Queueing comes first so that today's report goes out in the same upload round.
                await sp.GetRequiredService<TelemetryReport>().QueueAsync(token).ConfigureAwait(false);
                await sp.GetRequiredService<TelemetryUploader>().RunAsync(token).ConfigureAwait(false);
            }, sp.GetService<ILogger<TillLoop>>()));
        // The first update check runs five minutes after start, then every six hours.
        services.AddSingleton<IHostedService>(sp => new TillLoop("update", TimeSpan.FromMinutes(5), () => TimeSpan.FromHours(6),
            token => sp.GetRequiredService<UpdateService>().CheckAsync(token), sp.GetService<ILogger<TillLoop>>()));
    }

    /// <summary>The QR menu of what the till sells now; null while QR ordering is off.</summary>
    private static async Task<QrMenu?> QrMenuAsync(IServiceProvider sp, CancellationToken token)
    {
        // The QR settings are read again on each menu build, so switching QR ordering off stops
        // the menu from being built from the next round on.
        var qr = await QrOrderSettings.LoadAsync(sp.GetRequiredService<ISettingsStore>(), token).ConfigureAwait(false);
        if (!qr.Enabled) return null;
        // Only a hash of each picture goes into the menu. A product without an image file gets a
        // null hash.
        return await QrMenuBuilder.BuildAsync(sp.GetRequiredService<IMasterDataStore>(), sp.GetRequiredService<IModifierStore>(),
            sp.GetRequiredService<IProductMenuStore>(), sp.GetRequiredService<HappyHour>(), sp.GetRequiredService<SoldOut>(), qr,
            qr.StoreName, id => ProductPicture(id) is { } picture ? QrMenuBuilder.PictureHash(picture) : null,
            sp.GetRequiredService<IClock>().Now, token).ConfigureAwait(false);
    }

    /// <summary>A product's button picture (SqliteButtonLookEditor keeps it as product-{id}.png), or null.</summary>
    private static byte[]? ProductPicture(long productId)
    {
        // The file name has to match the pattern used for button images. A product with no file
        // yields null rather than an error.
        var file = Path.Combine(AppPaths.ImagesFolder, $"product-{productId}.png");
        return File.Exists(file) ? File.ReadAllBytes(file) : null;
    }

    /// <summary>
    /// One round with Stratus: the parts a save asked for come down, or everything once the sync
    /// interval has passed.
    /// </summary>
    private static async Task SyncStratusAsync(IServiceProvider sp, CancellationToken token)
    {
        // The shared options are reloaded before each round, so an address, key or interval
        // changed in the settings applies from the next round.
        var stratus = sp.GetRequiredService<StratusOptions>();
        await stratus.LoadAsync(sp.GetRequiredService<ISettingsStore>(), token).ConfigureAwait(false);
        var status = sp.GetRequiredService<StratusStatus>();
        status.IsConfigured = stratus.IsConfigured;
        if (!stratus.IsConfigured || sp.GetRequiredService<BackendSelection>().IsErp) return;
        // TakePull is reached only when Stratus is configured and not on ERP. In those other cases
        // the pending request stays in SyncSignals for a later round.
        var asked = sp.GetRequiredService<SyncSignals>().TakePull(out var parts);
        var now = sp.GetRequiredService<IClock>().Now;
        // For example, with LastSync at 10:00, a 15-minute interval and now at 10:05, a round with
        // no request returns early. At 10:16 the full pull runs. LastSync is null before the first
        // full pull, so that first pull is never skipped.
        if (!asked && status.LastSync is { } last && now - last < stratus.SyncInterval) return;
        // SyncStarted and SyncFinished bracket the pull. The finally block makes sure SyncFinished
        // is called even on an exception or cancellation, with ok still false in those cases.
        status.SyncStarted();
        var ok = false;
        try
        {
            // A result that reports Failed counts the same as an exception: LastSync is left
            // unchanged.
            ok = !(await sp.GetRequiredService<MasterDataSync>().RunAsync(token, parts).ConfigureAwait(false)).Failed;
            // Only a successful full pull moves LastSync, so a partial pull asked for by a save
            // does not postpone the next full pull. now is read before the pull, so the interval
            // counts from when the round started.
            if (ok && parts is null) status.LastSync = now;
        }
        finally
        {
            status.SyncFinished(ok);
        }
    }
}
