/*
 * Builds the till's real host with AddTill and AddRemoteSupport on a throwaway data folder, then
 * checks that its registrations resolve and that its services work end to end. OnTillAsync points
 * ZALMEVEX_ROOT at a new temp folder, migrates the database and writes the till's own terminal row
 * before each test body runs, then restores the variable and deletes the folder. The variable is
 * process-wide, so the class joins a named xUnit collection and does not run in parallel with
 * other classes in that collection. The tests cover container completeness, the start-up checks
 * and hosted loop, the phone server a second till uses, the remote tunnel, Stratus sync against a
 * stub, and the training copy.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Till;

namespace ZalmeVex.Tests.Till;

/// <summary>AddTill as Program.Main uses it, on a data root of its own.</summary>
[Collection(nameof(TillServicesTests))]
public sealed class TillServicesTests
{
    /// <summary>Runs <paramref name="test"/> on a migrated till database under a fresh ZALMEVEX_ROOT.</summary>
    private static async Task OnTillAsync(Func<IServiceCollection, IHost, Task> test)
    {
        // The folder is created before the variable changes, and the old value is kept so the
        // finally block can put it back for the rest of the process.
        var root = Directory.CreateTempSubdirectory("zv-till-").FullName;
        var before = Environment.GetEnvironmentVariable("ZALMEVEX_ROOT");
        Environment.SetEnvironmentVariable("ZALMEVEX_ROOT", root);
        try
        {
            // The folders under the new root must exist before any service opens a database file
            // in them.
            AppPaths.EnsureCreated();
            // No master client and no training, so this till works on its own local database under
            // the temp root.
            var options = new TillOptions(null, false, true);
            IServiceCollection? registered = null;
            using var host = Host.CreateDefaultBuilder().ConfigureServices(services =>
            {
                // Counts the registrations the default builder already made, so the loop below
                // copies only those added by AddTill and AddRemoteSupport into registered.
                var framework = services.Count;
                TillServices.AddTill(services, options);
                RemoteSupportServices.AddRemoteSupport(services, options);
                registered = new ServiceCollection();
                foreach (var descriptor in services.Skip(framework)) registered.Add(descriptor);
            }).Build();
            var provider = host.Services;
            // The schema must exist before EnsureAsync writes the terminal row, and the test
            // bodies resolve services that read that row.
            await provider.GetRequiredService<MigrationRunner>().MigrateAsync();
            await TerminalSettings.EnsureAsync(provider.GetRequiredService<IDbBridge>(),
                provider.GetRequiredService<IIdGenerator>().NewId(), DateTime.Now);
            // registered is set inside ConfigureServices, which runs during Build, so it is not
            // null here.
            await test(registered!, host);
        }
        finally
        {
            Environment.SetEnvironmentVariable("ZALMEVEX_ROOT", before);
            // Pooled SQLite connections can keep the database file open; clearing them first lets
            // the recursive delete remove the folder.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public Task AddTill_ResolvesEveryRegistrationOnAMigratedDatabase() => OnTillAsync(async (registered, host) =>
    {
        // The same provider that built the host resolves each service type below, so a singleton
        // is built once and shared by every assertion.
        var provider = host.Services;
        // Every registration builds: a factory that asks for something missing throws here.
        foreach (var type in registered.Select(d => d.ServiceType).Distinct())
            Assert.NotEmpty(provider.GetServices(type));
        // The IDbBridge registration must hand out the LocalBridge singleton itself, not a second
        // bridge on the same file.
        Assert.Same(provider.GetRequiredService<IDbBridge>(), provider.GetRequiredService<LocalBridge>());
        // Shows the bridge opened the file under the temp root rather than a real data folder.
        Assert.Equal(AppPaths.DatabaseFile, provider.GetRequiredService<LocalBridge>().DatabasePath);

        // The till's own row and the screens' first service work on it.
        var bill = await provider.GetRequiredService<SalesService>().OpenQuickBillAsync(1);
        // The new bill carries the id of the terminal row that EnsureAsync wrote in OnTillAsync.
        Assert.Equal(provider.GetRequiredService<TerminalSettings>().Id, bill.TerminalId);

        // Settings go to the database; a secret is kept protected there.
        var settings = provider.GetRequiredService<ISettingsStore>();
        await settings.SetAsync("stratus.apiKey", "key-123");
        Assert.Equal("key-123", await settings.GetAsync("stratus.apiKey"));
        // Reading the raw column bypasses the store, so the stored text can be compared with what
        // GetAsync returned.
        var stored = await provider.GetRequiredService<IDbBridge>().QueryAsync(
            "SELECT value FROM sys_setting WHERE key = 'stratus.apiKey'");
        // The stored value differs from the plain one while GetAsync still gives it back, so the
        // store changes the value on write and reverses it on read.
        Assert.NotEqual("key-123", stored.First?.GetString("value"));
    });

    [Fact]
    public Task EveryServiceTheScreensAskFor_Resolves() => OnTillAsync((_, host) =>
    {
        // The screens' own source says what they ask the container for; a type not written yet is
        // left for later, and Program adds the three on-screen parts itself.
        var repo = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(repo.FullName, "ZalmeVex.slnx"))) repo = repo.Parent!;
        // Collects the type argument of each GetRequiredService, GetService or Find call with
        // empty parentheses in both UI source trees; for example
        // GetRequiredService<SalesService>() yields "SalesService". The names in Except are left
        // out because Program registers them or only a second till has them.
        var asked = Directory.EnumerateFiles(Path.Combine(repo.FullName, "001_ZalmeVexAvalonia", "src"), "*.cs", SearchOption.AllDirectories)
            .Concat(Directory.EnumerateFiles(Path.Combine(repo.FullName, "002_ZalmeVexAvaloniaControls", "src"), "*.cs", SearchOption.AllDirectories))
            .SelectMany(file => System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(file),
                @"(?:GetRequiredService|GetService|Find)<([A-Za-z0-9_.]+)>\(\)").Select(m => m.Groups[1].Value))
            .Except(["ITillDialogs", "ZalmeVex.Till.ITillDialogs", "IInvoicePrinter", "ZalmeVex.Till.IInvoicePrinter", "IGuestDisplay",
                "MasterPulse"]) // only a second till has a master to pulse
            .ToHashSet();
        // The candidate types are all exported types of the assemblies holding these marker types,
        // which covers the till's core, data, device, ERP, printing, Stratus and web code.
        var types = new[]
            {
                typeof(IClock), typeof(LocalBridge), typeof(ZalmeVex.Devices.Fiscal.StubFiscalDevice), typeof(ZalmeVex.Erp.ErpClient),
                typeof(ZalmeVex.Printing.SlipService), typeof(ZalmeVex.Stratus.StratusClient), typeof(ZalmeVex.Web.PhoneServer),
                typeof(TillServices),
            }
            .SelectMany(t => t.Assembly.GetExportedTypes()).ToList();
        var missing = new List<string>();
        var checkedCount = 0;
        foreach (var name in asked)
        {
            // A name matches by full name or as the part after a dot, so both "SalesService" and
            // its namespace-qualified form find the same type.
            var type = types.FirstOrDefault(t => t.FullName == name || t.FullName!.EndsWith("." + name, StringComparison.Ordinal));
            // A name with no exported type is skipped and not counted, so screens may ask for
            // types that are not written yet.
            if (type is null) continue;
            checkedCount++;
            if (host.Services.GetService(type) is null) missing.Add(name);
        }
        Assert.Empty(missing);
        // Guards against a search that finds almost nothing, which would leave missing empty
        // without checking anything.
        Assert.True(checkedCount > 50, $"only {checkedCount} of {asked.Count} found");
        return Task.CompletedTask;
    });

    [Fact]
    public Task StartupChecks_ThenTheHostStartsAndStopsTheBackgroundWork() => OnTillAsync(async (_, host) =>
    {
        var steps = new List<string>();
        var warning = new TaskCompletionSource();
        // The last callback completes warning; TrySetResult ignores repeat calls, so the checks
        // may signal more than once.
        await TillStartup.CheckAsync(host.Services, false, steps.Add, () => warning.TrySetResult());
        Assert.NotEmpty(steps);
        // The slow checks go on after the start-up and then say the login's warning may have changed.
        await warning.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.True(host.Services.GetRequiredService<TrustedClock>().WasAsked);

        // TillLoop must be among the hosted services, so the StartAsync below runs and then stops
        // it.
        Assert.NotEmpty(host.Services.GetServices<IHostedService>().OfType<TillLoop>());
        // The phone server also starts with the host, so it gets a port just found free instead of
        // a fixed one.
        await host.Services.GetRequiredService<ISettingsStore>().SetAsync(PhoneService.PortKey, FreePort().ToString());
        await host.StartAsync();
        await host.StopAsync(TimeSpan.FromSeconds(5));
    });

    [Fact]
    public Task PhoneServer_ServesASecondTillThatWorksOnTheMastersDatabase() => OnTillAsync(async (_, host) =>
    {
        var provider = host.Services;
        var port = FreePort();
        // Written before StartAsync so the phone service listens on this port, which the second
        // till's MasterUrl below uses.
        await provider.GetRequiredService<ISettingsStore>().SetAsync(PhoneService.PortKey, port.ToString());
        await host.StartAsync();
        try
        {
            Assert.True(provider.GetRequiredService<PhoneService>().IsRunning);
            // A second till paired with this one, pinned to its certificate.
            var pairing = new PhonePairing(provider.GetRequiredService<IPhoneStore>(), provider.GetRequiredService<IClock>());
            // Issues a till pairing code for user 1 and completes it under a name; CompleteAsync
            // can return null, hence paired! below.
            var paired = await pairing.CompleteAsync(pairing.NewCode(1, DeviceKind.Till, null, false), "Каса 2");
            // The phone server's certificate under the master's data root; its leaf thumbprint
            // pins the client to exactly this server.
            var certificate = ZalmeVex.Web.PhoneCertificate.Load(Path.Combine(AppPaths.Root, ZalmeVex.Web.PhoneCertificate.FileName))!;
            var client = new ZalmeVex.Web.Till.ClientConfig
            {
                MasterUrl = $"https://127.0.0.1:{port}", Token = paired!.Value.Token, DeviceId = paired.Value.Device.Id,
                Thumbprint = certificate.Leaf.Thumbprint,
            };
            // MasterBridge runs SQL on the master over HTTPS with the paired token, so the queries
            // below reach the master's database.
            using var bridge = new MasterBridge(client);

            var rows = await bridge.QueryAsync("SELECT name FROM sys_terminal");
            Assert.Equal(provider.GetRequiredService<TerminalSettings>().Name, rows.First?.GetString("name"));
            // ExecuteAsync returns the affected row count, one for a single insert, and the
            // master's own settings store then reads the row back.
            Assert.Equal(1, await bridge.ExecuteAsync("INSERT INTO sys_setting (key, value) VALUES (@key, @value)",
                new Dictionary<string, object> { ["key"] = "second.till", ["value"] = "yes" }));
            Assert.Equal("yes", await provider.GetRequiredService<ISettingsStore>().GetAsync("second.till"));
            // ReturnsRows: true makes the batch result carry the rows of the select.
            var batch = await bridge.ExecuteBatchAsync([new DbCommand("SELECT value FROM sys_setting WHERE key = 'second.till'", ReturnsRows: true)]);
            Assert.Equal("yes", batch[0].Rows.First?.GetString("value"));

            // The second till's own container: the master's row under its own id, device settings kept locally.
            var masterRoot = AppPaths.Root;
            // The second till's local files go under a root of its own; the master's root is
            // restored in finally before the outer cleanup deletes it.
            var ownRoot = Directory.CreateTempSubdirectory("zv-till2-").FullName;
            Environment.SetEnvironmentVariable("ZALMEVEX_ROOT", ownRoot);
            try
            {
                var services = new ServiceCollection().AddLogging();
                // Counts the logging registrations so the loop below checks only what AddTill
                // added.
                var logging = services.Count;
                TillServices.AddTill(services, new TillOptions(client, false, true));
                await using var second = services.BuildServiceProvider();
                foreach (var type in services.Skip(logging).Select(d => d.ServiceType).Distinct())
                    Assert.NotEmpty(second.GetServices(type));
                var terminal = second.GetRequiredService<TerminalSettings>();
                // The second till takes the master's terminal data under the paired device's id
                // with the role "Client", not a terminal row of its own.
                Assert.Equal(("Client", client.DeviceId), (terminal.Role, terminal.Id));
                var settings = second.GetRequiredService<ISettingsStore>();
                await settings.SetAsync("fiscal.port", "/dev/ttyUSB1");
                await settings.SetAsync("shop.note", "shared");
                var master = provider.GetRequiredService<ISettingsStore>();
                // fiscal.port is a device setting, so it stays in the second till's local store
                // and the master does not see it, while shop.note is shared.
                Assert.Null(await master.GetAsync("fiscal.port"));
                Assert.Equal("shared", await master.GetAsync("shop.note"));
                Assert.Equal("/dev/ttyUSB1", await settings.GetAsync("fiscal.port"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("ZALMEVEX_ROOT", masterRoot);
                // The second provider was disposed at the end of the try block, so clearing pools
                // here lets its folder be deleted.
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                Directory.Delete(ownRoot, true);
            }

            // An unknown till is refused, as data to show.
            using var stranger = new MasterBridge(new ZalmeVex.Web.Till.ClientConfig
                { MasterUrl = client.MasterUrl, Token = "nope", Thumbprint = client.Thumbprint });
            // An unknown token is refused, and MasterBridge reports that refusal as an
            // InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => stranger.QueryAsync("SELECT 1"));
        }
        finally
        {
            await host.StopAsync(TimeSpan.FromSeconds(5));
        }
        // After StopAsync the phone service reports that it is no longer listening.
        Assert.False(provider.GetRequiredService<PhoneService>().IsRunning);
    });

    [Fact]
    public Task PulseTunnel_OpensTheRemoteDoorUnderTheHostNameItsSettingGives() => OnTillAsync(async (_, host) =>
    {
        var settings = host.Services.GetRequiredService<ISettingsStore>();
        var port = FreePort();
        await settings.SetAsync(PhoneService.PortKey, port.ToString());
        // The tunnel's host name setting goes in before StartAsync, together with the port the
        // phone server will use.
        await settings.SetAsync(PulseTunnel.HostKey, "remote-shop.example");
        var tunnel = host.Services.GetRequiredService<PulseTunnel>();
        var changed = new TaskCompletionSource();
        // Subscribed before the host starts, so the first state change is not missed.
        tunnel.Changed += () => changed.TrySetResult();
        await host.StartAsync();
        try
        {
            await changed.Task.WaitAsync(TimeSpan.FromSeconds(20));
            Assert.Equal((PulseState.Online, "remote-shop.example"), (tunnel.State, tunnel.Hostname));
            // Through the remote door the claim page answers (a closed door answers 404).
            using var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
            using var claim = new HttpRequestMessage(HttpMethod.Get, $"https://127.0.0.1:{port}/pulse/claim?c=x");
            // A Host header equal to the tunnel's host name makes the server treat the request as
            // coming through the remote door.
            claim.Headers.Host = "remote-shop.example";
            Assert.Equal(System.Net.HttpStatusCode.OK, (await http.SendAsync(claim)).StatusCode);
        }
        finally
        {
            await host.StopAsync(TimeSpan.FromSeconds(5));
        }
    });

    [Fact]
    public async Task TheRunningTill_SyncsWithTheStratusStandInItsSettingsPointAt()
    {
        // The Stratus stub is seeded with one group and one product in that group before the till
        // starts.
        await using var stub = new ZalmeVex.Tests.Stratus.StratusStubFixture();
        await stub.InitializeAsync();
        await stub.SeedAsync("groups", """[{"id":502,"code":"G502","name":"Сокови"}]""");
        await stub.SeedAsync("products", """[{"id":602,"code":"602","name":"Сок","groupCode":"G502","priceWVat":"120.00","vat":"18"}]""");
        await OnTillAsync(async (_, host) =>
        {
            var settings = host.Services.GetRequiredService<ISettingsStore>();
            // All Stratus settings are written before StartAsync so the first sync run started by
            // the host uses them.
            await settings.SetAsync("stratus.baseUrl", stub.Url);
            await settings.SetAsync("stratus.apiKey", "galrero-test");
            await settings.SetAsync("stratus.posId", "1");
            await settings.SetAsync("network.allowHttp", "1");
            await settings.SetAsync(PhoneService.PortKey, FreePort().ToString());
            await host.StartAsync();
            try
            {
                var status = host.Services.GetRequiredService<ZalmeVex.Stratus.StratusStatus>();
                // Polls up to 100 times every 200 ms, about 20 seconds, until the status records a
                // finished sync.
                for (var i = 0; i < 100 && status.LastSync is null; i++) await Task.Delay(200);
                Assert.NotNull(status.LastSync);
                // The synced product is stored under its Stratus id 602 in remote_id.
                var product = await host.Services.GetRequiredService<IDbBridge>().QueryAsync("SELECT name FROM md_product WHERE remote_id = 602");
                Assert.Equal("Сок", product.First?.GetString("name"));
            }
            finally
            {
                await host.StopAsync(TimeSpan.FromSeconds(5));
            }
        });
    }

    [Fact]
    public Task Training_RunsOnACopyOfTodaysDataThatEndsWithTheDay() => OnTillAsync(async (_, host) =>
    {
        var provider = host.Services;
        await provider.GetRequiredService<ISettingsStore>().SetAsync("shop.name", "real");
        // The user passed to StartAsync; the dialogs below agree to every question TrainingCopy
        // asks.
        var user = new UserInfo(1, "marko", "Марко", true, true);
        Assert.True(await TrainingCopy.StartAsync(null, provider, Answering.Yes(), user));
        // Decide recognizes the arguments built for a training restart once split as a command
        // line would split them.
        Assert.True(TrainingCopy.Decide(TrainingCopy.RestartArguments(true).Split(' ')));

        // The training till opens the copy: the real data is there, and what it writes stays there.
        var training = new ServiceCollection().AddLogging();
        // The training flag makes the till open the training database file instead of the real
        // one, as the next assertion checks.
        TillServices.AddTill(training, new TillOptions(null, true, true));
        // The copy's provider is disposed at the end of this block, before NoteEndedAsync removes
        // the copy's file below.
        await using (var copy = training.BuildServiceProvider())
        {
            Assert.Equal(AppPaths.TrainingDatabaseFile, copy.GetRequiredService<LocalBridge>().DatabasePath);
            var settings = copy.GetRequiredService<ISettingsStore>();
            Assert.Equal("real", await settings.GetAsync("shop.name"));
            await settings.SetAsync("shop.name", "practice");
            var day = copy.GetRequiredService<BusinessDay>();
            Assert.False(TrainingCopy.Expired(day, copy.GetRequiredService<IClock>()));
            // A clock a day ahead lies past the business day the copy was made for, so the copy
            // counts as expired.
            Assert.True(TrainingCopy.Expired(day, new Later(TimeSpan.FromDays(1))));
        }
        // The change written in the copy did not reach the real database.
        Assert.Equal("real", await provider.GetRequiredService<ISettingsStore>().GetAsync("shop.name"));

        // The next real start removes the copy.
        await TrainingCopy.NoteEndedAsync(provider, false);
        Assert.False(File.Exists(AppPaths.TrainingDatabaseFile));
    });

    /// <summary>
    /// Moves both Now and UtcNow by the same span, so code reading either sees the same later
    /// moment.
    /// </summary>
    private sealed class Later(TimeSpan by) : IClock
    {
        public DateTime Now => DateTime.Now + by;
        public DateTime UtcNow => DateTime.UtcNow + by;
    }

    /// <summary>Dialogs that agree to every question and show nothing.</summary>
    public class Answering : System.Reflection.DispatchProxy
    {
        /// <summary>
        /// DispatchProxy.Create builds an ITillDialogs whose every call goes to Invoke below.
        /// </summary>
        public static ITillDialogs Yes() => Create<ITillDialogs, Answering>();

        /// <summary>
        /// Methods returning Task&lt;bool&gt; get true, methods returning Task complete at once,
        /// and any other method returns null.
        /// </summary>
        protected override object? Invoke(System.Reflection.MethodInfo? method, object?[]? args) =>
            method!.ReturnType == typeof(Task<bool>) ? Task.FromResult(true)
            : method.ReturnType == typeof(Task) ? Task.CompletedTask
            : null;
    }

    private static int FreePort()
    {
        // Binding to port 0 lets the operating system pick a free loopback port; the listener is
        // disposed on return so the server can take that port.
        using var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        return ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
    }
}
