/*
 * Hosts the Stratus stub on a loopback port in the test process and hands out StratusClient
 * instances aimed at it. Tests seed data through the stub's admin POST endpoints and read back
 * what the jobs sent through GETs on the same HttpClient. ClosedPort supplies a loopback port with
 * no listener, for the tests that need a server that cannot be reached.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using ZalmeVex.Stratus;
using ZalmeVex.Stubs.Stratus;

namespace ZalmeVex.Tests.Stratus;

/// <summary>The Stratus stand-in on a free loopback port, and a client pointed at it.</summary>
public sealed class StratusStubFixture : IAsyncLifetime
{
    private WebApplication? _app;

    /// <summary>
    /// One HttpClient, with a 10 second timeout, is shared by the seed and read helpers and by
    /// every client made here; it is disposed with the fixture.
    /// </summary>
    public HttpClient Http { get; } = new() { Timeout = TimeSpan.FromSeconds(10) };
    public string Url { get; private set; } = string.Empty;

    public async ValueTask InitializeAsync()
    {
        // Port 0 lets the operating system pick a free port, so parallel fixtures do not collide.
        _app = StratusStub.Build(["--urls", "http://127.0.0.1:0"]);
        await _app.StartAsync();
        // Read after StartAsync, because only then does Urls carry the port that was actually
        // bound.
        Url = _app.Urls.First();
    }

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        if (_app is not null) await _app.DisposeAsync();
    }

    /// <summary>
    /// AllowHttp is set because the stub listens on plain http; PosId is fixed at 1. A url passed
    /// in replaces the stub's own, for example a closed port.
    /// </summary>
    public StratusClient Client(string? url = null) =>
        new(Http, new StratusOptions { BaseUrl = url ?? Url, ApiKey = "galrero-test", PosId = 1, AllowHttp = true });

    /// <summary>Puts rows into the stand-in as its back office would.</summary>
    public async Task SeedAsync(string entity, string json)
    {
        using var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
        (await Http.PostAsync(Url + "/admin/" + entity, content)).EnsureSuccessStatusCode();
    }

    public Task<string> ReadAsync(string path) => Http.GetStringAsync(Url + path);

    /// <summary>A loopback port nobody listens on.</summary>
    public static int ClosedPort()
    {
        // Binds port 0 to get a free port from the operating system, reads which one it was and
        // releases it, so a connection to it is normally refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
