using ZalmeVex.Core.Application;

namespace ZalmeVex.Web.Till;

/// <summary>
/// The two version numbers a till's poll can ask about: one for the shared
/// floor, one for the kitchen. A lock taken or released moves the floor
/// version too, since it changes what every other till has been drawn with.
/// </summary>
public sealed class TillPulseState
{
    private int _floor;
    private int _kitchen;

    /// <summary>
    /// Subscribed once for the life of this object; the handlers are never removed, so it should
    /// live as long as the signals it listens to.
    /// </summary>
    public TillPulseState(FloorSignal floor, TableLocks locks, KitchenBoard? kitchen = null)
    {
        floor.Changed += () => Interlocked.Increment(ref _floor);
        // Lock changes bump the floor counter, not a separate one, so one poll notices both.
        locks.Changed += () => Interlocked.Increment(ref _floor);
        if (kitchen is not null)
        {
            kitchen.Changed += () => Interlocked.Increment(ref _kitchen);
        }
    }

    /// <summary>
    /// Counters only ever go up; a till compares with the last value it saw, so wraparound after
    /// int.MaxValue still reads as a change.
    /// </summary>
    public int FloorVersion => Volatile.Read(ref _floor);

    public int KitchenVersion => Volatile.Read(ref _kitchen);
}
