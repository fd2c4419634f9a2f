/*
 * Exercises the two admin connection pages against local stub servers, each inside
 * TillHost.RunAsync, which supplies the service provider. The Stratus test seeds the shared
 * StratusStubFixture. It then shows that activation over plain http only takes effect once http is
 * allowed, and checks the synced product row, the connected state text, and that disconnecting
 * clears the configuration. The ERP test starts its own ErpStub with a fixed key and loads one
 * product through the stub's admin endpoint. It then walks through key creation, URL acceptance, a
 * failing probe, connection, a master-data pull and a rejected licence before disconnecting.
 */
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;
using ZalmeVex.Erp;
using ZalmeVex.Stratus;
using ZalmeVex.Stubs.Erp;
using ZalmeVex.Tests.Stratus;
using ZalmeVex.Till;

namespace ZalmeVex.Tests.Till.Admin;

/// <summary>
/// The collection attribute places this class in the TillServicesTests collection, so xUnit does
/// not run it in parallel with the other classes in that collection.
/// </summary>
[Collection(nameof(TillServicesTests))]
public sealed class ConnectionTests(StratusStubFixture stub) : IClassFixture<StratusStubFixture>
{
    [Fact]
    public Task StratusPage_ActivatesAKeyAndSyncsFromTheStandIn() => TillHost.RunAsync(async sp =>
    {
        // The seeded item's id 611 is what the sync writes as remote_id in md_product, the key
        // queried after activation.
        await stub.SeedAsync("products", """[{"id":611,"code":"611","name":"Макијато","priceWVat":"90.00","vat":"18"}]""");
        var connection = new StratusConnection(sp.GetRequiredService<ISettingsStore>(), sp.GetRequiredService<StratusOptions>(),
            sp.GetRequiredService<StratusClient>(), sp.GetRequiredService<MasterDataSync>(), sp.GetRequiredService<OutboxUploader>(),
            sp.GetService<SyncSignals>());
        // Each progress line ActivateAsync reports is appended here and joined into the failure
        // message if the second activation leaves the options unconfigured.
        var log = new List<string>();

        // Plain http is refused unless allowed; then the key is taken and the catalogue comes down.
        await connection.ActivateAsync(new StratusTyped(stub.Url, "galrero-test", false, "15"), log.Add);
        Assert.False(connection.Options.IsConfigured);
        await connection.ActivateAsync(new StratusTyped(stub.Url, "galrero-test", true, "15"), log.Add);
        Assert.True(connection.Options.IsConfigured, string.Join("\n", log));
        var row = await sp.GetRequiredService<IDbBridge>().QueryAsync("SELECT name FROM md_product WHERE remote_id = 611;");
        Assert.Equal("Макијато", row.First?.GetString("name"));
        Assert.StartsWith("Поврзан", await connection.StateAsync());

        // DisconnectAsync takes the test instance as dialog owner and a fresh ScriptedDialogs that
        // confirms; the test only requires a non-null result, then checks the options are no
        // longer configured.
        Assert.NotNull(await connection.DisconnectAsync(this, new ScriptedDialogs()));
        Assert.False(connection.Options.IsConfigured);
        Assert.NotNull(connection.WhyNoMigration());
    });

    [Fact]
    public Task ErpPage_ConnectsToTheStandInAndThePullBringsItsCatalogue() => TillHost.RunAsync(async sp =>
    {
        const string key = "ABCD-EFGH-JKMN";
        // Port 0 lets the OS choose a free port, read back from erp.Urls once started; --Key sets
        // the key the stub accepts.
        await using var erp = ErpStub.Create(["--urls", "http://127.0.0.1:0", "--Key", key]);
        await erp.StartAsync();
        var url = erp.Urls.First();
        // The stub's admin products endpoint is loaded with one product whose code 101 is queried
        // after the pull; EnsureSuccessStatusCode fails the test if the PUT is rejected.
        using (var http = new HttpClient())
            (await http.PutAsync($"{url}/admin/products", new StringContent(
                """[{"id":"p1","code":"101","name":"Еспресо","price":8000,"vatGroup":"A"}]""", Encoding.UTF8, "application/json")))
                .EnsureSuccessStatusCode();
        var dialogs = new ScriptedDialogs();
        var connection = new ErpConnection(sp, dialogs);

        // The till's key is made once; the ERP stand-in knows another one until it is given this till's.
        var made = await connection.EnsureKeyAsync();
        // A second EnsureKeyAsync call must return the same key, so the key is created once and
        // then reused.
        Assert.Equal(made, await connection.EnsureKeyAsync());
        // The URL is refused (null) until SetAllowHttpAsync(true); after that the same URL is
        // accepted and returned without a trailing slash.
        Assert.Null(await connection.UrlAsync(this, url));
        await connection.SetAllowHttpAsync(true);
        Assert.Equal(url.TrimEnd('/'), await connection.UrlAsync(this, url));
        // The probe is Bad here because the stub still holds its own key, not the till's.
        Assert.True((await connection.ProbeAsync(url)).Bad);

        // Writing the stub's key under ErpOptions.KeyKey makes both sides agree, so the probe
        // handed to ConnectAsync's callback is no longer Bad; its Text becomes the assertion
        // message if it is.
        await sp.GetRequiredService<ISettingsStore>().SetAsync(ErpOptions.KeyKey, key);
        ErpProbe? seen = null;
        Assert.True(await connection.ConnectAsync(this, url, probe => seen = probe));
        Assert.False(seen!.Bad, seen.Text);
        Assert.True(connection.IsErp);
        var report = await sp.GetRequiredService<ErpMasterDataSync>().RunAsync();
        Assert.False(report.Failed, report.Error);
        var row = await sp.GetRequiredService<IDbBridge>().QueryAsync("SELECT name FROM md_product WHERE code = '101';");
        Assert.Equal("Еспресо", row.First?.GetString("name"));

        // No licence for the external system verifies on this till: it stays free.
        Assert.False(await connection.EnterLicenceAsync(this, "NSL1.anything"));
        Assert.True((await connection.StateAsync()).LicenceBad);
        Assert.True(await connection.DisconnectAsync(this));
        Assert.False(connection.IsErp);
    });
}
