/*
 * Builds a DiagnosticsReport from the host's services and checks three things. The startup info
 * names the newest schema version, and an ftp address gets a message back. Telemetry sent to a
 * loopback port nobody listens on fails and leaves one item waiting.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Stratus;
using ZalmeVex.Till;

namespace ZalmeVex.Tests.Till.Admin;

[Collection(nameof(TillServicesTests))]
public sealed class DiagnosticsTests
{
    [Fact]
    public Task DiagnosticsShowTheDatabase_AndATelemetryNobodyTakesStaysQueued() => TillHost.RunAsync(async sp =>
    {
        var report = new DiagnosticsReport(sp.GetRequiredService<IClock>(), sp.GetRequiredService<LocalBridge>(),
            sp.GetRequiredService<MigrationRunner>(), sp.GetRequiredService<ISettingsStore>(), sp.GetRequiredService<TelemetryReport>(),
            sp.GetRequiredService<TelemetryUploader>());
        Assert.Contains($"верзија {MigrationRunner.NewestVersion} од {MigrationRunner.NewestVersion}", await report.StartupInfoAsync());
        Assert.StartsWith("Адресата почнува", await report.SaveTelemetryUrlAsync("ftp://x"));
        // Binding to port 0 and stopping the listener yields a loopback port with nothing
        // listening, so the send below cannot connect.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closed = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        listener.Stop();
        await report.SaveTelemetryUrlAsync(closed);
        Assert.Equal(closed, await report.TelemetryUrlAsync());
        Assert.StartsWith("Не се испрати", await report.SendTelemetryAsync());
        // The failed send leaves the report queued, so the pending count starts at 1.
        Assert.StartsWith("Чекаат: 1", await report.TelemetryInfoAsync());
    });
}
