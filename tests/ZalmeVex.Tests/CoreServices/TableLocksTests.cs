/*
 * Drives TableLocks with a hand-moved clock to check that a table lock belongs to one device until
 * that device releases it or stops touching it for longer than TableLocks.Expiry. It also counts
 * the Changed events the whole sequence raises.
 */
using ZalmeVex.Core.Application;

namespace ZalmeVex.Tests.CoreServices;

public class TableLocksTests
{
    [Fact]
    public void A_table_held_by_one_device_is_refused_to_another_until_released_or_expired()
    {
        var clock = new TestClock();
        var locks = new TableLocks(clock);
        var changes = 0;
        locks.Changed += () => changes++;
        var table = Guid.NewGuid();

        Assert.Null(locks.TryTake(table, "phone:a", "Телефон А", 1, "Марко"));
        Assert.Equal("phone:a", locks.TryTake(table, "phone:b", "Телефон Б", 2, "Ана")?.Device);
        Assert.Equal("Марко", locks.HeldByOther(table, "phone:b")?.UserName);
        Assert.Null(locks.HeldByOther(table, "phone:a"));

        // Another device cannot release it; the holder can.
        locks.Release(table, "phone:b");
        Assert.NotNull(locks.HeldByOther(table, "phone:b"));
        locks.Release(table, "phone:a");
        Assert.Null(locks.TryTake(table, "phone:b", "Телефон Б", 2, "Ана"));

        // Kept alive by the heartbeat, gone without it.
        clock.Now += TableLocks.Expiry - TimeSpan.FromSeconds(1);
        locks.Touch(table, "phone:b");
        clock.Now += TableLocks.Expiry - TimeSpan.FromSeconds(1);
        Assert.Single(locks.Snapshot());
        clock.Now += TimeSpan.FromSeconds(2);
        Assert.Empty(locks.Snapshot());
        Assert.Null(locks.TryTake(table, "phone:a", "Телефон А", 1, "Марко"));
        // The whole sequence must raise exactly four Changed events.
        Assert.Equal(4, changes);
    }
}
