/*
 * Opens a real SQLite file in a per-test temp folder and checks the migration runner, several
 * stores, backups and the demo seed. The stores covered are settings, documents, quick layouts and
 * QR orders. Most tests call OpenAsync, which migrates the file first, and then work straight
 * against a store. Dispose clears the SQLite connection pools so the folder can be deleted.
 */
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Data.Stores;

namespace ZalmeVex.Tests.Data;

/// <summary>The till's database on a real SQLite file: the schema, the stores the jobs rest on, backups and the demo seed.</summary>
public sealed class DatabaseTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("zv-data-").FullName;
    private string DatabaseFile => Path.Combine(_folder, "zalmevex.db");

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // Deleting fails with an IOException if a file is still held open; it is swallowed so
        // cleanup never fails a test.
        try { Directory.Delete(_folder, recursive: true); } catch (IOException) { }
    }

    private async Task<LocalBridge> OpenAsync()
    {
        var bridge = new LocalBridge(DatabaseFile);
        await new MigrationRunner(bridge).MigrateAsync();
        return bridge;
    }

    [Fact]
    public async Task Migrations_CreateTheSchemaOnceAndTheSecondOpenAppliesNothing()
    {
        // Runs the migration by hand rather than through OpenAsync, so the report of the very
        // first run can be inspected.
        await using (var bridge = new LocalBridge(DatabaseFile))
        {
            var report = await new MigrationRunner(bridge).MigrateAsync();
            Assert.Equal(MigrationRunner.NewestVersion, report.SchemaVersion);
            Assert.Contains("0001_initial", report.Applied);
            // The seeds the code expects: a rate for every VAT group and the first account.
            var vat = await new SqliteMasterDataStore(bridge).GetVatRulesAsync();
            // One rate for each of the four VAT groups.
            Assert.Equal(4, vat.Rates.Count);
            var admin = await new SqliteMasterDataStore(bridge).FindUserByPinAsync(FirstRunSeed.AdministratorPin);
            Assert.Equal(FirstRunSeed.AdministratorName, admin?.DisplayName);
        }

        // A second bridge over the same file finds the schema already at the newest version and
        // applies nothing.
        await using (var again = new LocalBridge(DatabaseFile))
        {
            var report = await new MigrationRunner(again).MigrateAsync();
            Assert.Empty(report.Applied);
            Assert.Equal(MigrationRunner.NewestVersion, await new MigrationRunner(again).GetSchemaVersionAsync());
        }
    }

    [Fact]
    public async Task Migrations_RefuseADatabaseFromANewerBuild()
    {
        await using var bridge = await OpenAsync();
        // Marks the file as written by a later schema version; the runner must refuse it rather
        // than migrate it.
        await bridge.ExecuteAsync($"PRAGMA user_version = {MigrationRunner.NewestVersion + 1};");
        await Assert.ThrowsAsync<InvalidOperationException>(() => new MigrationRunner(bridge).MigrateAsync());
    }

    [Fact]
    public async Task Settings_RoundTripReadOnOffAndDeleteOnNull()
    {
        await using var bridge = await OpenAsync();
        var settings = await LocalSettings.OpenAsync(bridge);
        await settings.SetAsync("shift.cash_count", "1");
        // The second write replaces the first.
        await settings.SetAsync("shift.cash_count", "0");
        Assert.Equal("0", await settings.GetAsync("shift.cash_count"));
        // "0" parses to false, so the fallback of true is not used.
        Assert.False(await settings.GetBoolAsync("shift.cash_count", fallback: true));
        await settings.SetAsync("tables.ask_guests", "True");
        Assert.True(await settings.GetBoolAsync("tables.ask_guests"));
        // Setting null deletes the key, so the plain read gives null and the boolean read returns
        // its fallback.
        await settings.SetAsync("tables.ask_guests", null);
        Assert.Null(await settings.GetAsync("tables.ask_guests"));
        Assert.True(await settings.GetBoolAsync("tables.ask_guests", fallback: true));
    }

    [Fact]
    public async Task Documents_ClosedBillComesBackWithLinesAndPayments_AndAStaleChangeIsRefused()
    {
        await using var bridge = await OpenAsync();
        var store = new SqliteDocumentStore(bridge, new UuidV7Generator());
        var opened = new DateTime(2026, 3, 14, 12, 0, 0);
        var header = new Document
        {
            Id = Guid.NewGuid(), Kind = DocumentKind.Receipt, BusinessDate = new DateOnly(2026, 3, 14),
            TerminalId = Guid.NewGuid(), OwnerUserId = 1, TableName = "2", OpenedAt = opened, Guests = 2,
        };
        await store.InsertAsync(header);
        // Quantity is held in thousandths: 2000 is two units, so at 8000 each the line totals
        // 16000.
        var line = new DocumentLine
        {
            Id = Guid.NewGuid(), ProductId = 101, Code = "101", Name = "Еспресо", Uom = "ком",
            UnitPrice = new Money(8000), VatGroup = VatGroup.A, VatRate = new Percent(1800),
            Quantity = new Quantity(2000), AddedByUserId = 1, AddedAt = opened,
        };
        await store.AddLineAsync(header.Id, line);

        var open = await store.GetAsync(header.Id);
        // Rebuilds the open bill with one cash payment of 16000: 20000 handed over, 4000 change.
        var paid = Document.Rehydrate(open!, DocumentStatus.Open, null, null, null, [],
            [new Payment(PaymentType.Cash, new Money(16000), new Money(20000), new Money(4000))]);
        // Closing in fiscal mode gives the first receipt number, 1.
        var number = await store.CloseAsync(paid, FiscalMode.Fiscal, opened.AddMinutes(30));
        Assert.Equal(1, number);

        var closed = await store.GetAsync(header.Id);
        Assert.Equal(DocumentStatus.Closed, closed!.Status);
        Assert.Equal(1, closed.Number);
        var stored = Assert.Single(closed.Lines);
        Assert.Equal(("101", 2000L, 16000L), (stored.Code, stored.Quantity.Thousandths, stored.Total.Minor));
        var payment = Assert.Single(closed.Payments);
        Assert.Equal((PaymentType.Cash, 16000L, 4000L), (payment.Type, payment.Amount.Minor, payment.Change.Minor));

        // A closed bill takes no more lines and cannot be closed twice; the refused batch leaves nothing behind.
        await Assert.ThrowsAsync<DbConflictException>(() => store.AddLineAsync(header.Id, new DocumentLine
        {
            Id = Guid.NewGuid(), ProductId = 203, Code = "203", Name = "Вода", UnitPrice = new Money(6000),
            Quantity = new Quantity(1000), AddedAt = opened,
        }));
        await Assert.ThrowsAsync<DbConflictException>(() => store.CloseAsync(paid, FiscalMode.Fiscal, opened.AddHours(1)));
        Assert.Single((await store.GetAsync(header.Id))!.Lines);
    }

    [Fact]
    public async Task Backup_IsMadeListedAndChecked()
    {
        await using var bridge = await OpenAsync();
        var backups = new DatabaseBackup(bridge, Path.Combine(_folder, "backup"));
        // NowAsync writes a backup and returns its path; the list then shows it with the reason
        // "manual".
        var path = await backups.NowAsync(new DateTime(2026, 3, 14, 22, 15, 0));
        Assert.NotNull(path);
        var listed = Assert.Single(backups.List());
        Assert.Equal(("manual", path), (listed.Reason, listed.Path));

        var check = await DatabaseBackup.VerifyAsync(path!);
        Assert.True(check.Ok, check.Error);
        Assert.Equal(MigrationRunner.NewestVersion, check.SchemaVersion);

        // Overwriting the backup with plain text must make verification fail.
        File.WriteAllText(path!, "not a database");
        Assert.False((await DatabaseBackup.VerifyAsync(path!)).Ok);
    }

    [Fact]
    public async Task QuickLayout_SaveReplacesTheTerminalsWholeSetInOrder()
    {
        await using var bridge = await OpenAsync();
        var store = new SqliteQuickLayoutStore(bridge);
        var till = Guid.NewGuid();
        // Another till's save in between must not touch this till's set. The second save for this
        // till replaces the first whole, in the given order.
        await store.SaveAsync(till, [new(101, "Еспресо", "#6D4C41"), new(203, "Вода")]);
        await store.SaveAsync(Guid.NewGuid(), [new(301, "Пиво")]);
        await store.SaveAsync(till, [new(402, "Бурек"), new(101, "Еспресо", "#6D4C41")]);
        Assert.Equal([new QuickButton(402, "Бурек"), new QuickButton(101, "Еспресо", "#6D4C41")], await store.GetAsync(till));
    }

    [Fact]
    public async Task QrOrders_MergeTellsANewOrderAndAClaimMovesOnlyFromTheExpectedState()
    {
        await using var bridge = await OpenAsync();
        var store = new SqliteQrOrderStore(bridge);
        var at = new DateTime(2026, 3, 14, 20, 0, 0);
        // The same remote order, id 9001, each time, with only its status and status time varying.
        RemoteQrOrder Order(string status, DateTime? statusAt) => new(9001, "tok", "6", "[]", 16000, status, at, statusAt, "", "");

        // Merge returns true only when it brings in an order the store did not hold; the same
        // order a second time gives false.
        Assert.True(await store.MergeAsync([Order("sent", null)]));
        Assert.False(await store.MergeAsync([Order("sent", null)]));
        Assert.Single(await store.ActiveAsync());

        // This claim expects "confirmed", but the order is "sent", so nothing moves. The next
        // claim expects "sent" and moves the order to "rejected", which drops it from the active
        // list.
        await store.ClaimAsync(9001, "confirmed", "done", "Марко", "", null, at.AddMinutes(1), false);
        Assert.Equal("sent", (await store.GetAsync(9001))!.Status);
        await store.ClaimAsync(9001, "sent", "rejected", "Марко", "—", null, at.AddMinutes(2), true);
        Assert.Empty(await store.ActiveAsync());
        // An older remote state does not undo the till's own later move.
        await store.MergeAsync([Order("confirmed", at.AddMinutes(1))]);
        // The remote status time is 1 minute after the start, before the till's rejection at 2
        // minutes, so the order stays rejected.
        Assert.Equal("rejected", (await store.GetAsync(9001))!.Status);
    }

    [Fact]
    public async Task DemoData_SeedsAnEmptyDatabaseOnceWithWhatTheTourTypes()
    {
        await using var bridge = await OpenAsync();
        var ids = new UuidV7Generator();
        // Seeding twice checks that it only fills an empty database; the single section with 12
        // tables shows the second call added nothing.
        await DemoData.SeedIfEmptyAsync(bridge, ids);
        await DemoData.SeedIfEmptyAsync(bridge, ids);

        var master = new SqliteMasterDataStore(bridge);
        var marko = await master.FindUserByPinAsync("1111");
        Assert.Equal((1L, "Марко"), (marko!.Id, marko.DisplayName));
        Assert.True((await master.FindUserByPinAsync("3333"))!.IsSupervisor);
        Assert.NotNull(await master.FindUserByPinAsync(FirstRunSeed.AdministratorPin));
        Assert.Equal(101, (await master.FindByBarcodeAsync("38600000101"))!.Id);
        // Each demo product's id equals its numeric code.
        foreach (var code in new[] { "101", "103", "105", "201", "203", "301", "302", "401", "402" })
            Assert.Equal(long.Parse(code), (await master.FindByCodeAsync(code))!.Id);
        var section = Assert.Single(await master.GetSectionsAsync());
        Assert.Equal(12, (await master.GetTablesAsync(section.Id)).Count);
    }
}
