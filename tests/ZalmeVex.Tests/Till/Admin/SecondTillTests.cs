/*
 * Pairs a second till with a master till running in the same process on a loopback port. The test
 * picks a free port, stores it as the phone service port, and starts the host. It issues a pairing
 * code and pairs first with a wrong code and then the right one. The saved ClientConfig is then
 * used to query the master, check its schema and pulse it. A second host built on that config
 * meets a table a phone holds, sees the lock after a pulse, signals a floor change, takes the
 * table once it is freed, and is finally cut off when its device is revoked. The finally block
 * stops the master host.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Tests.Till.Ordering;
using ZalmeVex.Till;
using ZalmeVex.Web.Till;

namespace ZalmeVex.Tests.Till.Admin;

[Collection(nameof(TillServicesTests))]
public sealed class SecondTillTests
{
    [Fact]
    public Task ASecondTillPairsWithARunningMasterOnLoopback_ItsPulseReachesIt_AndItHoldsTablesThere() => TillHost.RunHostAsync(async host =>
    {
        var sp = host.Services;
        // Listening on port 0 and stopping again yields a free port, which the phone service must
        // be given before the host starts.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        await sp.GetRequiredService<ISettingsStore>().SetAsync(PhoneService.PortKey, port.ToString());
        await host.StartAsync();
        try
        {
            var protector = sp.GetRequiredService<ISecretProtector>();
            var dialogs = new ScriptedDialogs();
            var admin = new PhonesAdmin(sp.GetRequiredService<PhoneService>(), sp.GetRequiredService<PhonePairing>(),
                sp.GetRequiredService<IPhoneStore>(), sp.GetRequiredService<ISettingsStore>(), dialogs);
            var boss = new UserInfo(1, "boss", "Шеф", true, true);
            // NewCode must not return null for the boss and a till device; the link ends with the
            // port and the code as its t parameter.
            var (code, link) = admin.NewCode(boss, DeviceKind.Till)!.Value;
            Assert.EndsWith($":{port}/pair?t={code}", link);
            // A wrong code returns a problem (non-null); the issued code pairs and returns null.
            Assert.NotNull(await SetupWizardSteps.PairAsync($"127.0.0.1:{port}", null, "000000", "Каса 2", protector));
            Assert.Null(await SetupWizardSteps.PairAsync($"127.0.0.1:{port}", null, code, "Каса 2", protector));

            // The saved pairing reaches the master's database through its pinned certificate.
            var client = ClientConfig.Load(AppPaths.ClientFile, protector)!;
            Assert.Equal("Каса 2", client.Name);
            using var bridge = new MasterBridge(client);
            Assert.NotNull((await bridge.QueryAsync("SELECT name FROM sys_terminal")).First);
            // The empty callback ignores progress; the master's reported schema must equal the
            // newest migration version.
            Assert.Equal(MigrationRunner.NewestVersion, (await MasterWait.TryAsync(client, _ => { }))!.Schema);

            var floor = new FloorSignal();
            var changes = 0;
            using var pulse = new MasterPulse(client, new TableLocks(sp.GetRequiredService<IClock>(), client.Device), floor);
            // The successful pulse and ReportUnreachable together must raise StateChanged exactly
            // twice.
            pulse.StateChanged += () => changes++;
            Assert.True(await pulse.PulseAsync());
            Assert.True(pulse.Online);
            Assert.False(pulse.Down);
            pulse.ReportUnreachable();
            Assert.True(pulse.Down);
            Assert.Equal(2, changes);

            // Tables are held on the master: one a phone holds there is refused with its name and shows on the
            // second till's floor after a pulse; one the second till opens is held there until it is left.
            using var second = Host.CreateDefaultBuilder().ConfigureServices(s => TillServices.AddTill(s, new TillOptions(client, false, true))).Build();
            var tables = sp.GetRequiredService<ITableConfigStore>();
            var table = await tables.CreateAsync((await tables.CreateSectionAsync("Сала")).Id, "5", true);
            var locks = sp.GetRequiredService<TableLocks>();
            // The lock on the master's TableLocks is taken under phone:1 with its device name and
            // user name, which the refusal message quotes.
            locks.TryTake(table.Id, "phone:1", "Телефон 1", 2, "Ана");
            var opening = new TableOpening(second.Services, dialogs, TillDb.Marko);
            // OpenAsync returns null when refused, and the last dialog message names the holding
            // device and user.
            Assert.Null(await opening.OpenAsync(this, table.Id, "5"));
            Assert.Equal("„5“ е отворена на Телефон 1 (Ана).", dialogs.Said[^1]);
            opening.Release();
            var secondPulse = second.Services.GetRequiredService<MasterPulse>();
            Assert.True(await secondPulse.PulseAsync());
            // After a pulse, the second till's own TableLocks reports the phone's lock when asked
            // from its own device id.
            Assert.Equal("Телефон 1", second.Services.GetRequiredService<TableLocks>().HeldByOther(table.Id, client.Device)?.DeviceName);
            // A floor change made here is told to the master.
            var told = new TaskCompletionSource();
            // The master's FloorSignal completes the TaskCompletionSource; WaitAsync fails the
            // test if the second till's Raise has not arrived within five seconds.
            sp.GetRequiredService<FloorSignal>().Changed += () => told.TrySetResult();
            second.Services.GetRequiredService<FloorSignal>().Raise();
            await told.Task.WaitAsync(TimeSpan.FromSeconds(5));
            // Releasing the phone's lock and pulsing again lets the second till take the table
            // itself.
            locks.Release(table.Id, "phone:1");
            Assert.True(await secondPulse.PulseAsync());
            Assert.Null(await opening.OpenAsync(this, table.Id, "5")); // held, then no answer to how many guests
            Assert.Equal("Каса 2", locks.HeldByOther(table.Id, locks.Device)?.DeviceName);
            opening.Release();
            // Release reaches the master asynchronously, so the loop polls Snapshot up to 50
            // times, 100 ms apart (about five seconds), before asserting it is empty.
            for (var wait = 0; wait < 50 && locks.Snapshot().Count > 0; wait++) await Task.Delay(100);
            Assert.Empty(locks.Snapshot());

            // Revoked on the master's phones page, the second till is turned away.
            Assert.True(await admin.RevokeAsync(this, Assert.Single(await admin.DevicesAsync()), boss));
            await Assert.ThrowsAsync<InvalidOperationException>(() => bridge.QueryAsync("SELECT 1"));
        }
        finally
        {
            // Runs in finally with a five-second timeout, so a failed assertion still shuts the
            // master host down.
            await host.StopAsync(TimeSpan.FromSeconds(5));
        }
    });
}
