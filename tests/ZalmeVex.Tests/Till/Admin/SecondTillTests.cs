using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Till;
using ZalmeVex.Web.Till;

namespace ZalmeVex.Tests.Till.Admin;

[Collection(nameof(TillServicesTests))]
public sealed class SecondTillTests
{
    [Fact]
    public Task ASecondTillPairsWithARunningMasterOnLoopback_AndItsPulseReachesIt() => TillHost.RunHostAsync(async host =>
    {
        var sp = host.Services;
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
            var (code, link) = admin.NewCode(boss, DeviceKind.Till)!.Value;
            Assert.EndsWith($":{port}/pair?t={code}", link);
            Assert.NotNull(await SetupWizardSteps.PairAsync($"127.0.0.1:{port}", null, "000000", "Каса 2", protector));
            Assert.Null(await SetupWizardSteps.PairAsync($"127.0.0.1:{port}", null, code, "Каса 2", protector));

            // The saved pairing reaches the master's database through its pinned certificate.
            var client = ClientConfig.Load(AppPaths.ClientFile, protector)!;
            Assert.Equal("Каса 2", client.Name);
            using var bridge = new MasterBridge(client);
            Assert.NotNull((await bridge.QueryAsync("SELECT name FROM sys_terminal")).First);
            Assert.Equal(MigrationRunner.NewestVersion, (await MasterWait.TryAsync(client, _ => { }))!.Schema);

            var floor = new FloorSignal();
            var changes = 0;
            using var pulse = new MasterPulse(client, new TableLocks(sp.GetRequiredService<IClock>(), client.Device), floor);
            pulse.StateChanged += () => changes++;
            Assert.True(await pulse.PulseAsync());
            Assert.True(pulse.Online);
            Assert.False(pulse.Down);
            pulse.ReportUnreachable();
            Assert.True(pulse.Down);
            Assert.Equal(2, changes);

            // Revoked on the master's phones page, the second till is turned away.
            Assert.True(await admin.RevokeAsync(this, Assert.Single(await admin.DevicesAsync()), boss));
            await Assert.ThrowsAsync<InvalidOperationException>(() => bridge.QueryAsync("SELECT 1"));
        }
        finally
        {
            await host.StopAsync(TimeSpan.FromSeconds(5));
        }
    });
}
