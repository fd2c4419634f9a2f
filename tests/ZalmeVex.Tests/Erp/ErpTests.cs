/*
 * Runs the ERP client, the doorbell, the master-data pull and the outbox uploader against ErpStub,
 * a web app started on a free loopback port. Each test also gets a fresh SQLite database, migrated
 * in its own temporary folder. xUnit builds a new instance of the class for every test, so
 * InitializeAsync and DisposeAsync bracket each test. The stub's admin endpoints do two jobs: PUT
 * /admin/{list} sets what the ERP holds, and GET /admin/posted/documents reads back what the till
 * posted to it.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using System.Text;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Data.Stores;
using ZalmeVex.Erp;
using ZalmeVex.Stubs.Erp;

namespace ZalmeVex.Tests.Erp;

/// <summary>The ERP jobs against the stand-in in stubs/Erp on a free loopback port.</summary>
public sealed class ErpTests : IAsyncLifetime
{
    /// <summary>
    /// The same key goes to the stub through --Key and to every client through Options(), so calls
    /// fail to authenticate if the two differ.
    /// </summary>
    private const string Key = "ABCD-EFGH-JKMN";
    private WebApplication _stub = null!;
    /// <summary>
    /// One HttpClient serves both the ERP clients and the admin calls, and the timeout bounds each
    /// request at ten seconds.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// The folder is created when the instance is built and is removed in DisposeAsync together
    /// with the database file inside it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("zv-erp-").FullName;
    private LocalBridge _bridge = null!;

    /// <summary>
    /// This is valid only after StartAsync, when Urls holds the port Kestrel actually bound in
    /// place of 0.
    /// </summary>
    private string BaseUrl => _stub.Urls.First();

    public async ValueTask InitializeAsync()
    {
        // Port 0 lets the operating system pick a free port, so parallel test runs do not collide.
        _stub = ErpStub.Create(["--urls", "http://127.0.0.1:0", "--Key", Key]);
        await _stub.StartAsync();
        _bridge = new LocalBridge(Path.Combine(_folder, "zalmevex.db"));
        // The schema must exist before the sync or the document store writes anything.
        await new MigrationRunner(_bridge).MigrateAsync();
    }

    public async ValueTask DisposeAsync()
    {
        await _stub.DisposeAsync();
        _http.Dispose();
        await _bridge.DisposeAsync();
        // Pooled SQLite connections would keep the database file open, so they are cleared before
        // the folder is deleted; a failed delete is ignored so cleanup cannot fail the test.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_folder, recursive: true); } catch (IOException) { }
    }

    /// <summary>
    /// A new client is built for each use, but every client shares the one HttpClient.
    /// </summary>
    private ErpClient Client() => new(_http, Options());

    /// <summary>
    /// The optional baseUrl lets the unreachable test point the client at a port with no listener.
    /// </summary>
    private ErpOptions Options(string? baseUrl = null) => new() { BaseUrl = baseUrl ?? BaseUrl, Key = Key, TillId = "till-1", AppVersion = "1.0" };

    [Fact]
    public async Task UnreachableErpGivesAnUnreachableOutcome()
    {
        // Binding to port 0 and stopping straight away yields a port number that nothing is
        // listening on, so the connection is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        // The failure comes back as an outcome on the result, not as an exception, which is why
        // the test can assert on it.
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
        // If the doorbell never connects, the linked token ends the polling loop and the edit loop
        // after 30 seconds instead of hanging the test.
        stop.CancelAfter(TimeSpan.FromSeconds(30));
        var bell = new ErpDoorbell(Options(), signals);
        // RunAsync is started but not awaited; it keeps running while the loop below polls
        // IsConnected every 20 ms.
        var listening = bell.RunAsync(stop.Token);
        while (!bell.IsConnected) await Task.Delay(20, stop.Token);

        // The hub may still be registering the socket it just accepted, so the edit is repeated until it rings.
        var rang = false;
        // There are at most 20 tries of 500 ms each, about ten seconds, before the assertion
        // fails.
        for (var i = 0; i < 20 && !rang; i++)
        {
            await AdminPutAsync("products", """[{"id":"p1","name":"Espresso","price":8000,"vatGroup":"A"}]""");
            rang = await signals.WaitAsync(TimeSpan.FromMilliseconds(500), stop.Token);
        }

        Assert.True(rang);
        Assert.True(signals.TakePull(out var parts));
        // Only the products list was edited, so only "products" is asked for.
        Assert.Equal(["products"], parts!);
        // Cancelling and then awaiting the run lets the doorbell finish before DisposeAsync tears
        // down the stub.
        await stop.CancelAsync();
        await listening;
    }

    [Fact]
    public async Task PullBringsTheErpsProductsAndUsersIntoTheTillsDatabase()
    {
        await SeedCatalogueAsync();
        await AdminPutAsync("users", """[{"id":"u7","displayName":"Ана","pin":"4321","supervisor":true}]""");
        var sync = new ErpMasterDataSync(Client(), _bridge);

        var report = await sync.RunAsync(cancellationToken: TestContext.Current.CancellationToken);

        Assert.False(report.Failed, report.Error);
        // All three products arrive; the one with a VAT group the till does not know is not written.
        Assert.Equal((1, 3, 1), (report.Groups, report.Products, report.Users));
        // The LEFT JOIN keeps a product without a group, and the erp_id filter leaves out rows not
        // sourced from the ERP. Ordering by erp_id makes the sequence comparison stable.
        var products = await _bridge.QueryAsync(
            "SELECT p.erp_id, p.price_with_vat, p.vat_rate, g.erp_id AS group_erp FROM md_product p LEFT JOIN md_product_group g ON g.id = p.group_id WHERE p.erp_id IS NOT NULL ORDER BY p.erp_id;");
        // p3 is missing because its group "X" was skipped. The rates 1800 and 500 come from the
        // till's mapping of groups A and Б, since the ERP payload carries no rate.
        Assert.Equal([("p1", 8000L, 1800L, "g1"), ("p2", 6000L, 500L, "g1")],
            products.Rows.Select(r => (r.GetString("erp_id"), r.GetInt64("price_with_vat")!.Value, r.GetInt64("vat_rate")!.Value, r.GetString("group_erp"))));
        var user = (await _bridge.QueryAsync("SELECT display_name, pin, is_supervisor FROM md_user WHERE erp_id = 'u7';")).Single;
        Assert.Equal(("Ана", "4321", true), (user!.GetString("display_name"), user.GetString("pin"), user.GetBoolean("is_supervisor")));

        // The cursors were kept: a list that did not move brings nothing the second time, a changed row comes alone.
        await AdminPutAsync("products", """[{"id":"p2","name":"Чај","groupId":"g1","price":6500,"vatGroup":"Б"}]""");
        var again = await sync.RunAsync(cancellationToken: TestContext.Current.CancellationToken);
        Assert.Equal((0, 1, 0), (again.Groups, again.Products, again.Users));
        // The second pull updated the existing row and did not add one, since Single is read for
        // erp_id 'p2'.
        Assert.Equal(6500L, (await _bridge.QueryAsync("SELECT price_with_vat FROM md_product WHERE erp_id = 'p2';")).Single!.GetInt64("price_with_vat"));
    }

    [Fact]
    public async Task ClosedBillIsPostedAndMarkedSent_ARefusedOneIsNotRetried()
    {
        await SeedCatalogueAsync();
        // The pull must run first so that p1 has a till-side id for the bill line.
        await new ErpMasterDataSync(Client(), _bridge).RunAsync(cancellationToken: TestContext.Current.CancellationToken);
        var productId = (await _bridge.QueryAsync("SELECT id FROM md_product WHERE erp_id = 'p1';")).Single!.GetInt64("id")!.Value;
        var sold = await CloseBillAsync(productId);
        // A bill with no lines is refused by the ERP.
        var empty = await CloseBillAsync(null);
        var client = Client();
        var uploader = new ErpOutboxUploader(client, _bridge);
        // The info from the ERP is handed to the uploader; Value is used unchecked because the
        // stub is running.
        var info = (await client.GetInfoAsync(TestContext.Current.CancellationToken)).Value;

        // The count is of bills accepted: the sold bill counts, but the refused empty one does
        // not.
        Assert.Equal(1, await uploader.RunAsync(info, TestContext.Current.CancellationToken));

        var rows = await _bridge.QueryAsync("SELECT entity_id, status, erp_id FROM outbox WHERE entity_type = 'Document';");
        // entity_id holds the document Guid as text, so it is matched with ToString().
        var sent = rows.Rows.Single(r => r.GetString("entity_id") == sold.ToString());
        Assert.Equal("Sent", sent.GetString("status"));
        Assert.False(string.IsNullOrEmpty(sent.GetString("erp_id")));
        Assert.Equal("Rejected", rows.Rows.Single(r => r.GetString("entity_id") == empty.ToString()).GetString("status"));
        // Nothing is left pending: one row is Sent and the other is Rejected.
        Assert.Equal(0, await uploader.PendingCountAsync(TestContext.Current.CancellationToken));

        // A second pass sends nothing: the sent bill does not go twice, the refused one is not tried again.
        Assert.Equal(0, await uploader.RunAsync(info, TestContext.Current.CancellationToken));
        // After two passes the stub holds exactly one posted document, so the sold bill was not
        // posted twice.
        var posted = await _http.GetStringAsync($"{BaseUrl}/admin/posted/documents", TestContext.Current.CancellationToken);
        Assert.Single(System.Text.Json.JsonDocument.Parse(posted).RootElement.EnumerateArray());
    }

    private async Task SeedCatalogueAsync()
    {
        // The catalogue is one group g1 and three products. p3 has VAT group "X" and no uom, and
        // the till is expected to skip it.
        await AdminPutAsync("groups", """[{"id":"g1","name":"Пијалоци","sort":1}]""");
        await AdminPutAsync("products", """
            [{"id":"p1","code":"101","name":"Еспресо","groupId":"g1","uom":"ком","price":8000,"vatGroup":"A"},
             {"id":"p2","code":"102","name":"Чај","groupId":"g1","uom":"ком","price":6000,"vatGroup":"Б"},
             {"id":"p3","code":"103","name":"Непознат","groupId":"g1","price":100,"vatGroup":"X"}]
            """);
    }

    /// <summary>A bill closed through the document store, which puts it into the outbox; one line of the product when given.</summary>
    private async Task<Guid> CloseBillAsync(long? productId)
    {
        // A new store per bill is enough because all state lives in the shared database.
        var store = new SqliteDocumentStore(_bridge, new UuidV7Generator());
        // The bill opens five minutes back and closes one minute after opening, so both times are
        // in the past and in order.
        var opened = DateTime.Now.AddMinutes(-5);
        var header = new Document
        {
            Id = Guid.NewGuid(), Kind = DocumentKind.Receipt, BusinessDate = DateOnly.FromDateTime(opened),
            TerminalId = Guid.NewGuid(), OwnerUserId = 1, OpenedAt = opened,
        };
        await store.InsertAsync(header);
        var payments = new List<Payment>();
        if (productId is { } id)
        {
            await store.AddLineAsync(header.Id, new DocumentLine
            {
                Id = Guid.NewGuid(), ProductId = id, Code = "101", Name = "Еспресо", Uom = "ком",
                UnitPrice = new Money(8000), VatGroup = VatGroup.A, VatRate = new Percent(1800),
                Quantity = new Quantity(1000), AddedByUserId = 1, AddedAt = opened,
            });
            // The payment of 8000 matches the one line's 8000 unit price; the empty bill gets no
            // payment.
            payments.Add(new Payment(PaymentType.Cash, new Money(8000), new Money(8000), new Money(0)));
        }

        // The header is read back from the store and rehydrated as Open with the payments
        // attached, so that CloseAsync receives a complete document.
        var open = await store.GetAsync(header.Id);
        await store.CloseAsync(Document.Rehydrate(open!, DocumentStatus.Open, null, null, null, [], payments), FiscalMode.Fiscal, opened.AddMinutes(1));
        return header.Id;
    }

    private async Task AdminPutAsync(string list, string json)
    {
        // EnsureSuccessStatusCode throws on a non-success status, so a bad seed fails at the seed
        // and not in a later assertion.
        using var response = await _http.PutAsync($"{BaseUrl}/admin/{list}", new StringContent(json, Encoding.UTF8, "application/json"));
        response.EnsureSuccessStatusCode();
    }
}
