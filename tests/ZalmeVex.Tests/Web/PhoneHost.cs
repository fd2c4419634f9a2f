/*
 * Stands up a PhoneServer on loopback for web tests, over a migrated and demo-seeded SQLite
 * database in a temp folder. StartAsync prepares the folder and database, then the private
 * constructor builds the shared objects once and registers those same instances in the server's
 * container, so tests drive pairing, scans, locks and the kitchen board through the properties
 * while the server works on the same objects. A hosted Capture stores the server's provider in
 * Services when the server starts. Client and PairAsync give HTTP clients and device cookies;
 * DisposeAsync stops the server and removes the folder.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Data.Reports;
using ZalmeVex.Data.Stores;
using ZalmeVex.Web;
using ZalmeVex.Web.Till;

namespace ZalmeVex.Tests.Web;

/// <summary>
/// The phone server on 127.0.0.1 (a free port) over a fresh demo database, handed the till's own
/// services the way the till hands them over.
/// </summary>
public sealed class PhoneHost : IAsyncDisposable
{
    private readonly string _folder;
    private readonly LocalBridge _bridge;
    private readonly PhoneServer _server;

    public PhonePairing Pairing { get; }
    public PhoneScans Scans { get; }
    public TableLocks Locks { get; }
    public KitchenBoard Board { get; }
    public IDbBridge Bridge => _bridge;
    /// <summary>
    /// Read only after StartAsync has started the server, which is when the address is known.
    /// </summary>
    public Uri Address => _server.Address!;
    /// <summary>The server's own container, for scopes like a phone's connection.</summary>
    public IServiceProvider Services { get; private set; } = null!;

    private PhoneHost(string folder, LocalBridge bridge, Action<IServiceCollection> extra, PhoneTls? tls)
    {
        _folder = folder;
        _bridge = bridge;
        var clock = new SystemClock();
        var ids = new UuidV7Generator();
        // Business days start at 06:00.
        var day = new BusinessDay(new TimeOnly(6, 0));
        var documents = new SqliteDocumentStore(bridge, ids, clock: clock);
        var floor = new FloorSignal();
        Pairing = new PhonePairing(new SqlitePhoneStore(bridge), clock);
        Scans = new PhoneScans(clock);
        Locks = new TableLocks(clock);
        Board = new KitchenBoard(new SqliteKitchenTicketStore(bridge), clock);
        var audit = new SqliteAuditLog(bridge, ids, clock, Guid.Empty);
        // Port 0 lets the server take any free port, read back through Address.
        _server = new PhoneServer(new PhoneServerOptions(0, tls, LoopbackOnly: true), services =>
        {
            services.AddSingleton<IDbBridge>(bridge);
            services.AddSingleton<IClock>(clock);
            services.AddSingleton<IIdGenerator>(ids);
            services.AddSingleton(day);
            services.AddSingleton<IAuditLog>(audit);
            services.AddSingleton<IMasterDataStore>(new SqliteMasterDataStore(bridge));
            services.AddSingleton<IDocumentStore>(documents);
            services.AddSingleton<ISettingsStore>(new SqliteSettingsStore(bridge));
            services.AddSingleton<IStationStore>(new SqliteStationStore(bridge));
            services.AddSingleton(new SalesService(documents, clock, ids, day, Guid.Empty, audit));
            services.AddSingleton(new DayReportService(bridge));
            services.AddSingleton(new SupervisorReports(bridge));
            services.AddSingleton(Pairing);
            services.AddSingleton(Scans);
            services.AddSingleton(Locks);
            services.AddSingleton(floor);
            services.AddSingleton(Board);
            services.AddSingleton(new TillPulseState(floor, Locks, Board));
            services.AddSingleton(new TillHostInfo("Каса 1", MigrationRunner.NewestVersion, Guid.Empty));
            // Capture runs when the server starts its hosted services and stores that container in
            // Services; until then Services is null.
            services.AddHostedService(provider => new Capture(() => Services = provider));
            // Extra registrations come last, so a test can add services such as a PulseAccess.
            extra(services);
        });
    }

    public static async Task<PhoneHost> StartAsync(Action<IServiceCollection>? extra = null, bool tls = false)
    {
        var folder = Directory.CreateTempSubdirectory("zv-phone-").FullName;
        var bridge = new LocalBridge(Path.Combine(folder, "till.db"));
        // The schema is migrated before the demo rows are seeded, and the tests rely on those demo
        // users and stations.
        await new MigrationRunner(bridge).MigrateAsync();
        await DemoData.SeedIfEmptyAsync(bridge, new UuidV7Generator());
        // With tls the certificate is loaded from the folder or created there; without it the
        // server speaks plain HTTP.
        var host = new PhoneHost(folder, bridge, extra ?? (_ => { }), tls ? PhoneCertificate.LoadOrCreate(folder) : null);
        await host._server.StartAsync();
        return host;
    }

    /// <summary>A client that keeps no cookies and follows no redirects, so each answer is seen as sent.</summary>
    public HttpClient Client(string? cookie = null)
    {
        // The validation callback compares the server's certificate with the one kept in the
        // host's folder, so a different certificate is refused.
        var client = new HttpClient(new HttpClientHandler
        {
            UseCookies = false, AllowAutoRedirect = false,
            // The till's own certificate is self-signed: trust exactly the one in its folder.
            ServerCertificateCustomValidationCallback = (_, certificate, _, _) =>
                certificate?.Thumbprint == PhoneCertificate.LoadOrCreate(_folder).Leaf.Thumbprint,
        })
        {
            BaseAddress = Address,
            Timeout = TimeSpan.FromSeconds(20),
        };
        // UseCookies is off, so the device cookie is sent as a raw header.
        if (cookie is not null) client.DefaultRequestHeaders.Add("Cookie", $"nsox_phone={cookie}");
        return client;
    }

    /// <summary>Pairs a device of the kind through /pair as a phone would, and returns its cookie.</summary>
    public async Task<string> PairAsync(DeviceKind kind, string name, IReadOnlyList<long>? stations = null, long userId = 3)
    {
        var code = Pairing.NewCode(userId, kind, stations, false);
        using var response = await Client().PostAsync("/pair",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["t"] = code, ["name"] = name }));
        // A successful pairing answers with a redirect that sets the cookie.
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        var cookie = response.Headers.GetValues("Set-Cookie").Single(c => c.StartsWith("nsox_phone=", StringComparison.Ordinal));
        // Takes the text between "nsox_phone=" and the first semicolon, so "nsox_phone=abc;
        // path=/" gives "abc".
        return cookie["nsox_phone=".Length..cookie.IndexOf(';')];
    }

    private sealed class Capture(Action started) : Microsoft.Extensions.Hosting.IHostedService
    {
        public Task StartAsync(CancellationToken cancellationToken) { started(); return Task.CompletedTask; }
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        // The server stops before the bridge it uses is disposed; pools are then cleared so the
        // folder can be deleted.
        await _server.DisposeAsync();
        await _bridge.DisposeAsync();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // A folder that cannot be deleted is left behind rather than failing the test.
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }
}
