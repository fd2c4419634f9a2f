using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using System.Text;
using ZalmeVex.Core.Application;
using ZalmeVex.Erp;
using ZalmeVex.Stubs.Erp;

namespace ZalmeVex.Tests.Erp;

/// <summary>The ERP jobs against the stand-in in stubs/Erp on a free loopback port.</summary>
public sealed class ErpTests : IAsyncLifetime
{
    private const string Key = "ABCD-EFGH-JKMN";
    private WebApplication _stub = null!;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private string BaseUrl => _stub.Urls.First();

    public async ValueTask InitializeAsync()
    {
        _stub = ErpStub.Create(["--urls", "http://127.0.0.1:0", "--Key", Key]);
        await _stub.StartAsync();
    }

    public async ValueTask DisposeAsync()
    {
        await _stub.DisposeAsync();
        _http.Dispose();
    }

    private ErpOptions Options(string? baseUrl = null) => new() { BaseUrl = baseUrl ?? BaseUrl, Key = Key, TillId = "till-1", AppVersion = "1.0" };

    [Fact]
    public async Task UnreachableErpGivesAnUnreachableOutcome()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var call = await new ErpClient(_http, Options($"http://127.0.0.1:{port}")).GetInfoAsync(TestContext.Current.CancellationToken);

        Assert.False(call.Ok);
        Assert.Equal(ErpOutcome.Unreachable, call.Outcome);
        Assert.NotEmpty(call.Message);
    }

    [Fact]
    public async Task DoorbellRingAsksForAPullOfTheEditedList()
    {
        var signals = new SyncSignals();
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(TestContext.Current.CancellationToken);
        stop.CancelAfter(TimeSpan.FromSeconds(30));
        var bell = new ErpDoorbell(Options(), signals);
        var listening = bell.RunAsync(stop.Token);
        while (!bell.IsConnected) await Task.Delay(20, stop.Token);

        // The hub may still be registering the socket it just accepted, so the edit is repeated until it rings.
        var rang = false;
        for (var i = 0; i < 20 && !rang; i++)
        {
            await AdminPutAsync("products", """[{"id":"p1","name":"Espresso","price":8000,"vatGroup":"A"}]""");
            rang = await signals.WaitAsync(TimeSpan.FromMilliseconds(500), stop.Token);
        }

        Assert.True(rang);
        Assert.True(signals.TakePull(out var parts));
        Assert.Equal(["products"], parts!);
        await stop.CancelAsync();
        await listening;
    }

    private async Task AdminPutAsync(string list, string json)
    {
        using var response = await _http.PutAsync($"{BaseUrl}/admin/{list}", new StringContent(json, Encoding.UTF8, "application/json"));
        response.EnsureSuccessStatusCode();
    }
}
