/*
 * Runs each Stratus job against a migrated SQLite till database in a per-test temporary folder and
 * the loopback Stratus stub: master-data sync, button-image sync, catalogue migration, outbox
 * upload, plan check, QR activation and telemetry. Each test seeds the stub over its admin
 * endpoints or writes rows straight into the database, runs one job, then checks the database
 * tables and what the stub now holds. Gates() builds the settings store and both licence gates
 * from the same settings and till id, so the licence tests see one shared state.
 */
using System.Text.Json.Nodes;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Licensing;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Data.Stores;
using ZalmeVex.Stratus;

namespace ZalmeVex.Tests.Stratus;

/// <summary>The Stratus jobs on a real till database against the stand-in on loopback.</summary>
public sealed class StratusJobTests(StratusStubFixture stub) : IClassFixture<StratusStubFixture>, IAsyncLifetime
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder and its own
    /// database file.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("zv-stratus-").FullName;
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before any test method.
    /// </summary>
    private LocalBridge _bridge = null!;

    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    public async ValueTask InitializeAsync()
    {
        _bridge = new LocalBridge(Path.Combine(_folder, "zalmevex.db"));
        // Migration builds the schema that every job and the direct SQL inserts below depend on.
        await new MigrationRunner(_bridge).MigrateAsync(Ct);
    }

    public ValueTask DisposeAsync()
    {
        // The bridge is disposed and the pools cleared first, so the file is no longer held open
        // when the folder is deleted; an IOException during the delete is ignored.
        _bridge.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_folder, recursive: true); } catch (IOException) { }
        return ValueTask.CompletedTask;
    }

    private async Task<DbResult> QueryAsync(string sql) => await _bridge.QueryAsync(sql, null, Ct);

    [Fact]
    public async Task MasterDataSyncBringsWhatStratusHoldsIntoTheTill()
    {
        await stub.SeedAsync("groups", """[{"id":501,"code":"G501","name":"Кафе"}]""");
        await stub.SeedAsync("products", """[{"id":601,"code":"601","name":"Еспресо","groupCode":"G501","priceWVat":"80.00","vat":"18"}]""");
        await stub.SeedAsync("barcodes", """[{"id":701,"productId":601,"barcode":"3860000601"}]""");
        await stub.SeedAsync("users", """[{"id":801,"username":"ana","displayName":"Ана","pin":"8011"}]""");
        await stub.SeedAsync("customers", """[{"id":901,"code":"K1","name":"Фирма ДООЕЛ","edb":"4030000000001"}]""");

        var report = await new MasterDataSync(stub.Client(), _bridge).RunAsync(Ct);

        Assert.False(report.Failed, report.Error);
        var product = (await QueryAsync(
            "SELECT p.price_with_vat, p.vat_group, g.name AS grp, b.barcode FROM md_product p JOIN md_product_group g ON g.id = p.group_id " +
            "JOIN md_barcode b ON b.product_id = p.id WHERE p.remote_id = 601;")).First;
        // The stub sends price "80.00" and VAT "18"; the till stores 8000 minor units and VAT
        // group "A".
        Assert.Equal(8000, product!.GetInt64("price_with_vat"));
        Assert.Equal("A", product.GetString("vat_group"));
        Assert.Equal("Кафе", product.GetString("grp"));
        Assert.Equal("3860000601", product.GetString("barcode"));
        Assert.Equal("Ана", (await QueryAsync("SELECT display_name FROM md_user WHERE remote_id = 801;")).First!.GetString("display_name"));
        Assert.Equal("Фирма ДООЕЛ", (await QueryAsync("SELECT name FROM customer WHERE remote_id = 901;")).First!.GetString("name"));
    }

    [Fact]
    public async Task ButtonPicturesComeDownOnlyWhenTheirHashHolds()
    {
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];
        // The stored hash is the uppercase hex SHA-256 of these bytes, and both image rows claim
        // it.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(png));
        await stub.SeedAsync("products", """[{"id":603,"code":"603","name":"Торта"},{"id":604,"code":"604","name":"Пита"}]""");
        // The second picture does not match its hash and must not be written.
        await stub.SeedAsync("buttonImages", $"[{{\"id\":31,\"productId\":603,\"hash\":\"{hash}\",\"content\":\"{Convert.ToBase64String(png)}\"}},"
            + $"{{\"id\":32,\"productId\":604,\"hash\":\"{hash}\",\"content\":\"AAAA\"}}]");
        // Syncs only products, so both products have local rows that the images can attach to.
        await new MasterDataSync(stub.Client(), _bridge).RunAsync(Ct, new HashSet<string> { "products" });
        var images = Path.Combine(_folder, "images");

        var written = await new ButtonImageSync(stub.Client(), _bridge, images).RunAsync(Ct);

        var local = (await QueryAsync("SELECT id FROM md_product WHERE remote_id = 603;")).First!.GetInt64("id");
        // Only the image whose content matches its hash is written, so the count is 1.
        Assert.Equal(1, written);
        // The file name carries the local product id from the query above, not the Stratus id 603.
        Assert.Equal(png, await File.ReadAllBytesAsync(Path.Combine(images, $"product-{local}.png"), Ct));
        Assert.Single(Directory.GetFiles(images));
    }

    [Fact]
    public async Task CatalogueMigrationSendsNewLocalProductsAndLeavesDoubtfulOnesToTheOperator()
    {
        await stub.SeedAsync("products", """[{"id":602,"code":"X-602","name":"Чај"}]""");
        // Brings in the remote product "Чај" so that a local product with the same name has
        // something to clash with.
        await new MasterDataSync(stub.Client(), _bridge).RunAsync(Ct, new HashSet<string> { "products" });
        await _bridge.ExecuteBatchAsync(
        [
            new("INSERT INTO md_product (id, is_local, code, name, price_with_vat, vat_group) VALUES (90001, 1, 'L-1', 'Домашна лимонада', 15000, 'A');"),
            new("INSERT INTO md_product (id, is_local, code, name, price_with_vat, vat_group) VALUES (90002, 1, 'L-2', 'Чај', 9000, 'A');"),
        ], Ct);
        var migration = new CatalogueMigration(stub.Client(), _bridge);

        // The plan marks the uniquely named local product SendAsNew and the one sharing a name
        // with a remote product Ask; the asserts below check this.
        var plan = await migration.PlanAsync(Ct);
        // The first-run account and any seeded groups are the operator's to keep here.
        foreach (var item in plan.Groups.Concat(plan.Users)) item.Action = MigrationAction.Skip;
        // Only the SendAsNew product is sent: one sent and none failed. Its new remote id is
        // written back onto the local row.
        var report = await migration.RunAsync(plan, null, Ct);

        Assert.Equal(MigrationAction.SendAsNew, plan.Products.Single(p => p.LocalId == 90001).Action);
        Assert.Equal(MigrationAction.Ask, plan.Products.Single(p => p.LocalId == 90002).Action);
        Assert.Equal((1, 0), (report.Sent, report.Failed));
        var sent = (await QueryAsync("SELECT remote_id FROM md_product WHERE id = 90001;")).First!.GetInt64("remote_id");
        // The stub's import list must hold the sent product under that same id, while the product
        // marked Ask keeps a null remote_id.
        var held = JsonNode.Parse(await stub.ReadAsync("/admin/imports/products"))!.AsArray();
        Assert.Contains(held, p => (long)p!["id"]! == sent && p["name"]!.ToString() == "Домашна лимонада");
        Assert.Null((await QueryAsync("SELECT remote_id FROM md_product WHERE id = 90002;")).First!.GetInt64("remote_id"));
    }

    [Fact]
    public async Task AClosedBillReachesStratusOnceAndAnUnreachableOneWaits()
    {
        var document = Guid.NewGuid();
        // Builds a closed receipt by hand, with one line, one cash payment and a pending Document
        // outbox row, which is all the uploader reads.
        await _bridge.ExecuteBatchAsync(
        [
            new("INSERT INTO document (id, kind, status, business_date, number, total_minor, closed_at, table_name) " +
                "VALUES (@id, 'Receipt', 'Closed', '2026-12-13', 7, 16000, @at, 'Маса 3');",
                new Dictionary<string, object?> { ["id"] = document.ToString(), ["at"] = DateTime.Now }),
            new("INSERT INTO document_line (id, document_id, line_no, code, name, quantity, unit_price_minor, total_minor, vat_group) " +
                "VALUES ('l1', @id, 1, '601', 'Еспресо', 2000, 8000, 16000, 'A');",
                new Dictionary<string, object?> { ["id"] = document.ToString() }),
            new("INSERT INTO document_payment (id, document_id, type, amount_minor, created_at) VALUES ('p1', @id, 'Cash', 16000, @at);",
                new Dictionary<string, object?> { ["id"] = document.ToString(), ["at"] = DateTime.Now }),
            new("INSERT INTO outbox (id, entity_type, entity_id, priority, payload_json, status, created_at) " +
                "VALUES (@outbox, 'Document', @id, 20, '{}', 'Pending', @at);",
                new Dictionary<string, object?> { ["outbox"] = Guid.NewGuid(), ["id"] = document.ToString(), ["at"] = DateTime.Now }),
        ], Ct);

        // Against a closed port nothing is sent and the row stays pending, so it can be tried
        // again later.
        var offline = new OutboxUploader(stub.Client($"http://127.0.0.1:{StratusStubFixture.ClosedPort()}"), _bridge);
        Assert.Equal(0, await offline.RunAsync(Ct));
        Assert.Equal(1, await offline.PendingCountAsync(Ct));

        var uploader = new OutboxUploader(stub.Client(), _bridge);
        Assert.Equal(1, await uploader.RunAsync(Ct));
        // The second run sends nothing, which shows that a delivered row is not sent twice.
        Assert.Equal(0, await uploader.RunAsync(Ct));

        var bill = JsonNode.Parse(await stub.ReadAsync("/admin/uploads/Document"))!.AsArray()
            .Single(d => d!["clientId"]!.ToString() == document.ToString())!;
        // The stored 16000 minor units reach Stratus as "160.00" in both the total and the
        // payment.
        Assert.Equal("160.00", bill["total"]!.ToString());
        Assert.Equal("Еспресо", bill["lines"]![0]!["name"]!.ToString());
        Assert.Equal("160.00", bill["payments"]![0]!["amount"]!.ToString());
        Assert.Equal(0, await uploader.PendingCountAsync(Ct));
    }

    private (SqliteSettingsStore Settings, StratusLicenceGate Stratus, DesktopLicenceGate Desktop, Guid Till) Gates()
    {
        var settings = new SqliteSettingsStore(_bridge);
        var clock = new SystemClock();
        // A business day that starts at 05:00; both gates use it with the same clock.
        var day = new BusinessDay(new TimeOnly(5, 0));
        var till = Guid.NewGuid();
        var stratusGate = new StratusLicenceGate(settings, clock, day, till);
        // The desktop gate receives the Stratus gate, so a Stratus answer can affect the desktop
        // licence; the installer callback always returns the fixed string "install".
        return (settings, stratusGate, new DesktopLicenceGate(settings, _bridge, clock, day, new BackendSelection(), till, _ => Task.FromResult("install"), stratus: stratusGate), till);
    }

    [Fact]
    public async Task ThePlanCheckLeavesTheTillUnlicensed()
    {
        var (_, stratusGate, desktop, till) = Gates();
        var client = stub.Client();

        // With the stub refusing the plan, the outcome is NotLicensed and neither gate ends up
        // licensed.
        var (outcome, _) = await new StratusPlanCheck(client, client.Options, stratusGate, new EditionService(desktop, stratusGate), till).RunAsync(Ct);

        Assert.Equal(LicenceCheckOutcome.NotLicensed, outcome);
        Assert.False(stratusGate.IsLicensed);
        Assert.False(desktop.IsLicensed);
    }

    [Fact]
    public async Task QrActivationIsRefusedAndLeavesNoCodeOpen()
    {
        var (settings, _, desktop, till) = Gates();
        // The activation client reads its base URL from settings, so the key is set before it is
        // built.
        await settings.SetAsync(TelemetryUploader.BaseUrlKey, stub.Url + "/", Ct);
        var activation = new QrActivation(new QrActivationClient(stub.Http, settings, desktop, till, "pc"),
            (_, _) => Task.FromResult<string?>(null), _ => Task.FromResult((LicenceCheckOutcome.NoAnswer, string.Empty)));

        // With the callbacks returning null and NoAnswer, StartAsync ends in Expired and the
        // activation is no longer open.
        var view = await activation.StartAsync(DateTime.Now, Ct);

        Assert.Equal(QrActivationPhase.Expired, view.Phase);
        Assert.False(activation.IsOpen);
    }

    [Fact]
    public async Task TheUsageReportGoesOnceAndThePolicyStaysTheDefault()
    {
        var settings = new SqliteSettingsStore(_bridge);
        await settings.SetAsync(TelemetryUploader.BaseUrlKey, stub.Url + "/", Ct);
        // A single pending Telemetry row: the first run sends it and returns true; the second
        // finds nothing and returns false.
        await _bridge.ExecuteAsync("INSERT INTO outbox (id, entity_type, entity_id, payload_json, status, created_at) VALUES (@id, 'Telemetry', 't1', '{\"bills\":3}', 'Pending', @at);",
            new Dictionary<string, object?> { ["id"] = Guid.NewGuid(), ["at"] = DateTime.Now }, Ct);
        var uploader = new TelemetryUploader(stub.Http, _bridge, settings);

        Assert.True(await uploader.RunAsync(Ct));
        Assert.False(await uploader.RunAsync(Ct));
        // The policy read afterwards is still TrialPolicy.Default.
        Assert.Equal(TrialPolicy.Default, await uploader.PolicyAsync(Ct));
        Assert.Contains(JsonNode.Parse(await stub.ReadAsync("/admin/telemetry"))!.AsArray(), t => (int?)t!["bills"] == 3);
    }
}
