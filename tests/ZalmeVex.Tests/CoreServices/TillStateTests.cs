/*
 * Runs three services that read the till's state from a migrated database. TradingDay settles the
 * business date from recorded Z closures, EditionService combines the desktop and Stratus licence
 * gates into an edition, and TelemetryReport queues a usage report in the outbox. Each test builds
 * its objects over its own ServiceDb with a TestClock.
 */
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Licensing;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data.Stores;

namespace ZalmeVex.Tests.CoreServices;

/// <summary>The services that read the till's state from the database: the day, the edition, the usage report.</summary>
public class TillStateTests
{
    [Fact]
    public async Task After_the_Z_report_new_bills_belong_to_the_next_day()
    {
        await using var db = await ServiceDb.CreateAsync();
        var clock = new TestClock();
        var day = new TradingDay(new BusinessDay(BusinessDay.DefaultStart), new SqliteDocumentStore(db.Bridge, new UuidV7Generator(), clock: clock), clock);
        var today = DateOnly.FromDateTime(clock.Now);

        Assert.Equal(today, await day.TodayAsync());
        // Recording a fiscal closure for today is what moves the trading day on: the next call
        // returns tomorrow.
        await db.Bridge.ExecuteAsync("INSERT INTO fiscal_closure (id, business_date, z_number) VALUES ('z1', @day, 1);",
            new Dictionary<string, object?> { ["day"] = today });
        Assert.Equal(today.AddDays(1), await day.TodayAsync());
    }

    [Fact]
    public async Task A_till_without_a_licence_runs_free_and_keeps_the_paid_features_shut()
    {
        await using var db = await ServiceDb.CreateAsync();
        var clock = new TestClock();
        var settings = new SqliteSettingsStore(db.Bridge);
        var businessDay = new BusinessDay(BusinessDay.DefaultStart);
        var till = Guid.NewGuid();
        // Both gates read the same settings store, which holds no licence, so the edition comes
        // out as Free.
        var stratus = new StratusLicenceGate(settings, clock, businessDay, till);
        var desktop = new DesktopLicenceGate(settings, db.Bridge, clock, businessDay, new BackendSelection(), till,
            _ => Task.FromResult("install"), stratus: stratus);
        var editions = new EditionService(desktop, stratus);

        Assert.Equal(EditionKind.Free, (await editions.RefreshAsync()).Kind);
        // Free shuts phones and a second till but leaves tables open.
        Assert.False(editions.Allows(Feature.Phones));
        Assert.False(editions.Allows(Feature.SecondTill));
        Assert.True(editions.Allows(Feature.Tables));
    }

    [Fact]
    public async Task The_usage_report_waits_in_the_outbox_once()
    {
        await using var db = await ServiceDb.CreateAsync();
        var report = new TelemetryReport(db.Bridge, new TestClock(), new UuidV7Generator(), Guid.NewGuid());

        // The first call queues the report and returns true; the second returns false and adds
        // nothing, as the single outbox row shows.
        Assert.True(await report.QueueAsync());
        Assert.False(await report.QueueAsync());
        var row = (await db.Bridge.QueryAsync("SELECT payload_json FROM outbox WHERE entity_type = 'Telemetry';")).Single;
        // The JSON payload must report one user.
        Assert.Contains("\"users\":1", row?.GetString("payload_json"));
    }
}
