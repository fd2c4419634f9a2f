/*
 * Tests backups and the Z report over a test database. BackupRules checks and saves settings
 * through BackupWorker and DatabaseBackup. RestoreRules parks a chosen copy as pending, and
 * DatabaseRestore.ApplyPending puts it in place of the live file at the next start. The Z test
 * runs DayEnd under TillHost and checks the copy marked Z and the day's outbox summary.
 * StratusBackupTests saves a setting to send copies to Stratus; with the stub refusing the
 * licence, the setting is kept but marked as not possible and no copy reaches the stub.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Data.Stores;
using ZalmeVex.Stratus;
using ZalmeVex.Tests.CoreServices;
using ZalmeVex.Tests.Stratus;
using ZalmeVex.Till;

namespace ZalmeVex.Tests.Till.Admin;

[Collection(nameof(TillServicesTests))]
public sealed class BackupTests
{
    [Fact]
    public async Task ACopyGoesToTheFolder_AndIsRestoredAtTheNextStart()
    {
        await using var db = await ServiceDb.CreateAsync();
        var dir = Directory.CreateTempSubdirectory("zv-backup-").FullName;
        try
        {
            var settings = new SqliteSettingsStore(db.Bridge);
            var clock = new TestClock();
            // Copies go to a "copies" folder under the temporary directory; a second folder,
            // "usb", is given later as the extra target.
            var backup = new DatabaseBackup(db.Bridge, Path.Combine(dir, "copies"));
            var worker = new BackupWorker(backup, settings, clock);
            // The rules and the worker share the backup, the settings and the test clock, so a
            // copy made through the rules and the daily copy see the same state.
            var rules = new BackupRules(backup, settings, clock, worker);
            var dialogs = new ScriptedDialogs();

            // A bad hour is refused; a good setting is saved and a copy made now goes to the folder too.
            Assert.False(await rules.SaveAsync(this, dialogs, "25:99", string.Empty, false, 5));
            Assert.True(await rules.SaveAsync(this, dialogs, "04:00", Path.Combine(dir, "usb"), false, 5));
            // With the extra folder saved, a copy taken now is written as a .db.gz there as well
            // as into the list of copies.
            Assert.True(await rules.NowAsync(this, dialogs));
            var shown = await rules.LoadAsync();
            Assert.Equal(BackupTone.Good, shown.Tone);
            var copy = Assert.Single(shown.Copies);
            Assert.Single(Directory.GetFiles(Path.Combine(dir, "usb"), "*.db.gz"));
            // The daily copy is taken once the hour has passed, once a day.
            Assert.NotNull(await worker.DailyAsync());
            Assert.Null(await worker.DailyAsync());

            // The packed copy is checked and parked; the next start puts it in place.
            var live = Path.Combine(dir, "live.db");
            File.WriteAllText(live, "old");
            var restore = new RestoreRules(live, dialogs);
            Assert.True(await restore.RestoreAsync(this, Directory.GetFiles(Path.Combine(dir, "usb"))[0], null, "", "", _ => { }));
            // The restore only parks the copy; the live file changes when ApplyPending runs, as it
            // would at the next start.
            Assert.True(DatabaseRestore.HasPending(live));
            DatabaseRestore.ApplyPending(live, Path.Combine(dir, "copies"), clock.Now);
            // After applying, the live file has the same length as the copy made earlier.
            Assert.Equal(File.ReadAllBytes(copy.Path).Length, new FileInfo(live).Length);
            // A file that is not a till database is refused.
            Assert.False(await restore.RestoreAsync(this, live + "x", null, "", "", _ => { }));
        }
        finally
        {
            // Pools are cleared so the SQLite files can be deleted.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public Task AZ_LeavesACopyMarkedZ_AndTheClosedDaysSummaryInTheOutbox() => TillHost.RunAsync(async sp =>
    {
        // The Z is run by a user built here with both flags true; it must report Closed, and the
        // message is shown if it does not.
        var z = await new DayEnd(sp, new ScriptedDialogs()).ZAsync(this, new UserInfo(3, "goran", "Горан", true, true));

        Assert.True(z.Closed, z.Message);
        Assert.Single(Directory.GetFiles(AppPaths.BackupFolder, "zalmevex-*-z.db"));
        // The expected summary key is the business day of the clock's now, formatted yyyy-MM-dd,
        // not the calendar date.
        var day = sp.GetRequiredService<BusinessDay>().DateOf(sp.GetRequiredService<IClock>().Now);
        var summary = (await sp.GetRequiredService<IDbBridge>().QueryAsync("SELECT entity_id FROM outbox WHERE entity_type = 'DaySummary';")).Rows.Single();
        Assert.Equal(day.ToString("yyyy-MM-dd"), summary.GetString("entity_id"));
    });
}

[Collection(nameof(TillServicesTests))]
public sealed class StratusBackupTests(StratusStubFixture stub) : IClassFixture<StratusStubFixture>
{
    [Fact]
    public Task AFreeTill_SendsNoCopyToStratus_AndThePageGreysTheBox() => TillHost.RunAsync(async sp =>
    {
        var settings = sp.GetRequiredService<ISettingsStore>();
        // Points the till's Stratus settings at the stub and allows plain http, so the licence
        // check reaches it.
        await settings.SetAsync(StratusOptions.BaseUrlKey, stub.Url);
        await settings.SetAsync(StratusOptions.ApiKeyKey, "galrero-test");
        await settings.SetAsync("network.allowHttp", "1");
        var rules = new BackupRules(sp.GetRequiredService<DatabaseBackup>(), settings, sp.GetRequiredService<IClock>(),
            sp.GetService<BackupWorker>());
        var dialogs = new ScriptedDialogs();

        // The box is kept, but the licence (refused by the stand-in) does not allow Stratus copies.
        Assert.True(await rules.SaveAsync(this, dialogs, string.Empty, string.Empty, true, 5));
        Assert.True(await rules.NowAsync(this, dialogs));
        var shown = await rules.LoadAsync();
        // The saved wish to send copies to Stratus is kept, but StratusPossible is false because
        // the licence refuses it.
        Assert.True(shown.ToStratus);
        Assert.False(shown.StratusPossible);
        // The stub lists no copies, so NowAsync sent none there.
        var (copies, _) = await RestoreRules.ListAsync(stub.Client());
        Assert.Empty(copies);
    });
}
