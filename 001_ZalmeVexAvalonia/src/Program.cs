using System.Text;
using Avalonia;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;

using ZalmeVex.Data;
using ZalmeVex.Avalonia.Admin;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;
using ZalmeVex.Web.Till;

namespace ZalmeVex.Avalonia;

/// <summary>
/// Startup of the till: decides the data root, allows one instance per computer, sets up the log
/// and host, upgrades the database, then runs the Avalonia window until it closes.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Held in a static field for the life of the process so the named mutex stays owned until the
    /// finally block disposes it.
    /// </summary>
    private static Mutex _singleInstance;

    internal static IHost Host { get; private set; }
    internal static ClientConfig Client { get; private set; }

    // The till's own work — Stratus, paired phones, exports, backups, update checks, telemetry —
    // runs in the till only, not in a development copy, a pictures run or the demo stick's copy.
    internal static bool Background { get; private set; }

    // A folder next to the executable for development copies. Setting ZALMEVEX_ROOT explicitly wins.
    private static string DevelopmentRoot => Path.Combine(AppContext.BaseDirectory, "till-data");

    // The copy of the program on the demo USB stick: demo data and no background work.
    internal const string DemoStickArgument = "--demo-stick";

    /// <summary>
    /// Avalonia's desktop lifetime on Windows needs the main thread to be single-threaded
    /// apartment.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // An explicit ZALMEVEX_ROOT is never overridden; otherwise an existing till-data folder or
        // --dev points the root at the development folder.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ZALMEVEX_ROOT"))
            && (Directory.Exists(DevelopmentRoot) || args.Contains("--dev")))
        {
            Environment.SetEnvironmentVariable("ZALMEVEX_ROOT", DevelopmentRoot);
        }

        // Must be known before AppPaths is first read.
        var development = Environment.GetEnvironmentVariable("ZALMEVEX_ROOT") == DevelopmentRoot;

        // --shot takes the screen pictures; it may run beside a till that is already running.
        var pictures = args.Contains("--shot");

        // Arguments a restart left for the next start are added here.
        args = TillRestart.WithNextStart(args);
        // One till on this computer.
        _singleInstance = new Mutex(true,
            OperatingSystem.IsWindows() ? @"Global\zalmeVex2.Terminal" : "nsOxygen.Terminal", out var notRunning);
        // A till the operator chose to restart makes its successor wait for it here instead of
        // giving up — the successor starts the moment the old mutex is free.
        if (!notRunning && args.Contains("--restart", StringComparer.OrdinalIgnoreCase))
        {
            // The mutex is held by the till that is restarting; up to 20 s are allowed for it to
            // let go. An abandoned mutex means the old process ended without releasing it, and
            // ownership still passes to this one.
            try { notRunning = _singleInstance.WaitOne(TimeSpan.FromSeconds(20)); }
            catch (AbandonedMutexException) { notRunning = true; }
        }
        // A pictures run goes on even when another till holds the mutex; every other second start
        // ends here with exit code 0.
        if (!notRunning && !pictures)
        {
            WindowsMessage.Show("nsOxygen веќе е стартуван на овој компјутер.", false);
            return 0;
        }

        // Where the data lives is decided before anything else touches it: on Windows the data of
        // an older installation is moved into place first.
        if (OperatingSystem.IsWindows() && !development
            && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ZALMEVEX_ROOT")))
        {
            // Runs only for a real installation on Windows that uses the default root; a failed
            // move stops the start with exit code 1 rather than opening an empty data folder.
            try { AppPaths.MoveFromLegacy(); }
            catch (Exception ex)
            {
                WindowsMessage.Show(
                    $"Податоците од {AppPaths.LegacyRoot} не можеа да се преместат во {AppPaths.Root}.\n\n"
                    + $"{ex.Message}\n\nКасата не се стартува. Затворете ги програмите што ги користат "
                    + "тие папки и обидете се повторно.", true);
                return 1;
            }
        }
        // The folders must exist before the file sink below writes into the logs folder.
        AppPaths.EnsureCreated();
        // Daily files, rolled again at 5 MB, 30 kept; shared lets a pictures run log beside a
        // running till.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
            .WriteTo.File(Path.Combine(AppPaths.LogsFolder, "zalmevex-.log"), rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 5 * 1024 * 1024, rollOnFileSizeLimit: true, retainedFileCountLimit: 30,
                shared: true, encoding: Encoding.UTF8)
            .CreateLogger();

        // An exception nothing awaits is written to the log.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Error(e.Exception, "Unobserved task exception");
        };

        try
        {
            // A training copy opens its own database.
            var training = TrainingCopy.Decide(args);
            Log.Information("nsOxygen starting, database {Database}{Training}",
                training ? AppPaths.TrainingDatabaseFile : AppPaths.DatabaseFile,
                training ? " — TRAINING" : string.Empty);
            // A training copy loads no client configuration; a non-null Client means the till is a
            // client, and the local database work below is skipped.
            Client = training ? null : ClientConfig.Load(AppPaths.ClientFile, SecretProtector.ForThisMachine());
            // A restored database parked beside the real one is put in place before anything opens it.
            if (!training && Client is null && DatabaseRestore.HasPending(AppPaths.DatabaseFile))
            {
                // The replaced database is kept in the backup folder, and its name is logged.
                var replaced = DatabaseRestore.ApplyPending(AppPaths.DatabaseFile, AppPaths.BackupFolder, DateTime.Now);
                Log.Information("Database restored from a backup; the previous one is {Replaced}", replaced);
            }
            // The third flag marks a copy that is not a real till: a development copy, a pictures
            // run or the demo stick.
            var options = new TillOptions(Client, training, development || pictures || args.Contains(DemoStickArgument));
            Host = Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder()
                .UseSerilog()
                .ConfigureServices(services =>
                {
                    TillServices.AddTill(services, options);
                    RemoteSupportServices.AddRemoteSupport(services, options);
                    // The cashier is asked, on screen, what to do when work stops.
                    services.AddSingleton<ITillDialogs>(sp => new AvaloniaDialogs(sp));
                    // The second display, shown to the customer.
                    services.AddSingleton<ZalmeVex.Till.IGuestDisplay,
                        ZalmeVex.Avalonia.GuestScreen.AvaloniaGuestDisplay>();
                    // The invoice printer.
                    services.AddSingleton<ZalmeVex.Till.IInvoicePrinter>(_ =>
                        new ZalmeVex.Avalonia.Printing.AvaloniaInvoicePrinter());
                })
                .Build();

            var services = Host.Services;

            if (Client is null)
            {
                // Migrations run only when the till owns its database, that is when Client is
                // null.
                var migrator = services.GetRequiredService<MigrationRunner>();
                // An older database is backed up before it is upgraded.
                var schemaBefore = migrator.GetSchemaVersionAsync().GetAwaiter().GetResult();
                // 0 is read as a new or empty database, which has nothing to back up; at the
                // newest version there is nothing to upgrade.
                if (schemaBefore > 0 && schemaBefore < MigrationRunner.NewestVersion)
                {
                    services.GetRequiredService<DatabaseBackup>()
                        .BeforeUpgradeAsync(schemaBefore, DateTime.Now).GetAwaiter().GetResult();
                }
                var migrationReport = migrator.MigrateAsync().GetAwaiter().GetResult();
                Log.Information("nsOxygen {Build}, schema version {Version}, applied {Count} migration(s)",
                    ZalmeVex.Core.Application.AppBuild.Label, migrationReport.SchemaVersion, migrationReport.Applied.Count);

                // Makes the data folder writable for the group that shares it.
                AppPaths.ShareWithGroup();

                // A development tree, --demo and the demo stick start with demo data.
                if (development || args.Contains("--demo") || args.Contains(DemoStickArgument))
                {
                    // Seeds only an empty database, so restarting a demo copy keeps what was
                    // entered.
                    DemoData.SeedIfEmptyAsync(services.GetRequiredService<IDbBridge>(), services.GetRequiredService<IIdGenerator>()).GetAwaiter().GetResult();
                }
                // Runs after migrations so the settings tables exist; a new id is generated every
                // start.
                ZalmeVex.Data.TerminalSettings.EnsureAsync(services.GetRequiredService<IDbBridge>(), services.GetRequiredService<IIdGenerator>().NewId(), DateTime.Now).GetAwaiter().GetResult();
            }

            if (pictures)
            {
                // The same start-up checks a till runs, written to the log.
                TillStartup.CheckAsync(services, false, message =>
                {
                    Log.Information("Start: {Step}", message);
                }).GetAwaiter().GetResult();
            }

            // Must be set before the window starts, since the services read it from there.
            Background = !development && !pictures
                && !args.Contains(DemoStickArgument);
            Log.Information("Background work (Stratus, phones, backups, updates, telemetry): {State}",
                Background ? "on" : development ? "off (development copy)" : pictures ? "off (pictures)" : "off (demo from the USB stick)");

            var exitCode = BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            // The background work gets a short, orderly stop before the host is disposed.
            if (Background)
            {
                // Only background work has anything to stop; a till without it goes straight to
                // disposal in finally.
                Host.StopAsync(TimeSpan.FromSeconds(3)).GetAwaiter().GetResult();
            }
            return exitCode;
        }
        catch (Exception ex)
        {
            // Anything thrown above, including a failed migration or backup, ends here with exit
            // code 1.
            Log.Fatal(ex, "nsOxygen failed to start");
            // A till running for the cashier has no console to print to — say why on screen, once.
            WindowsMessage.Show("Стартувањето не успеа:" + Environment.NewLine + Environment.NewLine + ex.Message, error: true);
            return 1;
        }
        finally
        {
            // A service that hangs or throws while closing must not keep the process alive:
            // give the shutdown time, and if it still fails, say so in the log and end the process.
            var host = Host;
            bool clean;
            // Dispose runs on a worker thread so a hang cannot block the main thread past 5 s; a
            // null host means the start failed before the host was built.
            try { clean = host is null || Task.Run(host.Dispose).Wait(TimeSpan.FromSeconds(5)); }
            catch (AggregateException ex)
            {
                Log.Warning(ex.InnerException ?? ex, "Shutdown: a service failed while closing; the process ends anyway");
                clean = false;
            }
            if (!clean)
            {
                Log.Warning("Shutdown: the services did not close within 5 s; the process ends anyway");
            }
            // The log is flushed before a forced exit, or its last lines would be lost.
            Log.CloseAndFlush();
            _singleInstance?.Dispose();
            // Environment.Exit ends the process even when foreground threads of a service are
            // still running.
            if (!clean) Environment.Exit(0);
        }
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .WithNsOxygenFonts()
        .LogToTrace()
        .With(new X11PlatformOptions { OverlayPopups = true });
}
