using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Data.Reports;
using ZalmeVex.Web;
using ZalmeVex.Web.Till;

namespace ZalmeVex.Till;

/// <summary>
/// The phones' web server (<see cref="PhoneServer"/>), run by the master till or a till of its
/// own while its background work runs. The server's pages work on the till's own instances: the
/// same database, locks, floor and kitchen signals and sales service as its screens.
/// </summary>
public sealed class PhoneService(IServiceProvider till, ILogger<PhoneService>? log = null) : IHostedService, IAsyncDisposable
{
    /// <summary>The port the phones reach the till on.</summary>
    public const string PortKey = "phone.port";

    public const int DefaultPort = 8443;

    /// <summary>What the phone server's pages and endpoints take from the till.</summary>
    private static readonly Type[] Shared =
    [
        typeof(IDbBridge), typeof(IClock), typeof(IIdGenerator), typeof(ISettingsStore), typeof(BusinessDay),
        typeof(IAuditLog), typeof(IMasterDataStore), typeof(IDocumentStore), typeof(IUserKeyStore), typeof(IPhoneStore),
        typeof(IStationStore), typeof(ITableStateStore), typeof(IDayMessageStore), typeof(IModifierStore),
        typeof(IWorkShiftStore), typeof(ISlipFailureStore), typeof(IRoundPrinter), typeof(SalesService), typeof(PhonePairing),
        typeof(PhoneScans), typeof(TableLocks), typeof(FloorSignal), typeof(KitchenBoard), typeof(TableCalls), typeof(SoldOut),
        typeof(HappyHour), typeof(DayReportService), typeof(SupervisorReports), typeof(CashSettlementService),
        typeof(TillPulseState), typeof(TillHostInfo), typeof(PulseAccess), typeof(PhoneServerLog),
    ];

    private PhoneServer? _server;
    private CancellationTokenSource? _renewing;

    /// <summary>Where the server listens, once it runs.</summary>
    public Uri? Address => _server?.Address;

    public bool IsRunning => _server?.IsRunning == true;

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        var options = till.GetService<TillOptions>();
        if (options?.Client is not null || _server is not null) return;
        var settings = till.GetRequiredService<ISettingsStore>();
        var port = int.TryParse(await settings.GetAsync(PortKey, cancellationToken).ConfigureAwait(false), NumberStyles.None,
            CultureInfo.InvariantCulture, out var p) && p > 0 ? p : DefaultPort;
        var idle = till.GetService<TerminalSettings>()?.AutoLogoutSeconds ?? TerminalSettings.DefaultAutoLogoutSeconds;
        try
        {
            var tls = PhoneCertificate.LoadOrCreate(AppPaths.Root);
            var server = new PhoneServer(new PhoneServerOptions(port, tls,
                // A copy that is not a real till serves this computer only.
                LoopbackOnly: options?.NotRealTill == true), Forward,
                new PhoneSettings(idle));
            await server.StartAsync(cancellationToken).ConfigureAwait(false);
            _server = server;
            log?.LogInformation("Phone server listening on {Address}", server.Address);
            if (till.GetService<ZalmeVex.Stratus.StratusOptions>()?.IsConfigured == true)
            {
                _renewing = new CancellationTokenSource();
                _ = RenewAsync(new PhoneCertificateRenewer(new StratusPhoneNames(till.GetRequiredService<ZalmeVex.Stratus.StratusClient>()),
                    AppPaths.Root, tls, log: log), _renewing.Token);
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or System.Net.Sockets.SocketException)
        {
            // A port taken by another program leaves the till without phones, not without a start.
            log?.LogWarning(ex, "Phone server not started on port {Port}", port);
        }
    }

    /// <summary>
    /// Keeps the phones' certificate one that Stratus signed for the till's name: asked again in a
    /// minute while a certificate is being issued, else once a day.
    /// </summary>
    private async Task RenewAsync(PhoneCertificateRenewer renewer, CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var done = true;
                try
                {
                    done = await renewer.RunOnceAsync(cancellationToken).ConfigureAwait(false);
                    if (renewer.Problem is { } problem) log?.LogInformation("Phone certificate: {Problem}", problem);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    log?.LogWarning(ex, "Phone certificate not renewed");
                }
                await Task.Delay(done ? TimeSpan.FromDays(1) : TimeSpan.FromMinutes(1), cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>Hands the server the till's own instances of what it shares.</summary>
    private void Forward(IServiceCollection services)
    {
        foreach (var type in Shared)
        {
            if (till.GetService(type) is { } instance) services.AddSingleton(type, instance);
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _renewing?.Cancel();
        if (_server is { } server)
        {
            _server = null;
            await server.StopAsync().ConfigureAwait(false);
        }
    }

    public async ValueTask DisposeAsync() => await StopAsync(CancellationToken.None).ConfigureAwait(false);
}
