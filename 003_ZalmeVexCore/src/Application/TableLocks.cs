using ZalmeVex.Core.Ports;

namespace ZalmeVex.Core.Application;

/// <summary>
/// One device holds a table at a time: a till screen or a phone tab takes the table while it is
/// open on it and keeps the lock alive with a heartbeat. A lock not touched for
/// <see cref="Expiry"/> is free again, so a phone that went away does not hold a table for good.
/// </summary>
public sealed class TableLocks
{
    /// <summary>How long a lock lives without a touch: a few missed heartbeats.</summary>
    public static readonly TimeSpan Expiry = TimeSpan.FromMinutes(2);

    private readonly Lock _gate = new();
    private readonly Dictionary<Guid, (TableLockHolder Holder, DateTime Touched)> _locks = [];
    private readonly IClock _clock;

    /// <summary><paramref name="device"/> is this till's own device id.</summary>
    public TableLocks(IClock clock, string device = "till:local")
    {
        _clock = clock;
        Device = device;
    }

    /// <summary>This till's own device id: the screens hold tables under it.</summary>
    public string Device { get; }

    /// <summary>Raised when a lock is taken or released.</summary>
    public event Action? Changed;

    /// <summary>
    /// Takes the table for the device. Null when the device now holds it (or already did); the
    /// other holder when someone else has it.
    /// </summary>
    public TableLockHolder? TryTake(Guid table, string device, string deviceName, long userId, string userName)
    {
        var now = _clock.Now;
        lock (_gate)
        {
            if (Live(table, now) is { } held && held.Device != device)
                return held;
            var fresh = !_locks.TryGetValue(table, out var old) || old.Holder.Device != device || old.Touched + Expiry < now;
            _locks[table] = (fresh ? new TableLockHolder(device, deviceName, userId, userName, now) : old.Holder, now);
            if (!fresh) return null;
        }
        Changed?.Invoke();
        return null;
    }

    /// <summary>Who holds the table, when it is someone other than the device; null otherwise.</summary>
    public TableLockHolder? HeldByOther(Guid table, string device)
    {
        lock (_gate)
            return Live(table, _clock.Now) is { } held && held.Device != device ? held : null;
    }

    /// <summary>The heartbeat: keeps the device's lock alive. Another's lock is left alone.</summary>
    public void Touch(Guid table, string device)
    {
        var now = _clock.Now;
        lock (_gate)
            if (_locks.TryGetValue(table, out var held) && held.Holder.Device == device && held.Touched + Expiry >= now)
                _locks[table] = (held.Holder, now);
    }

    /// <summary>Gives the table back, if the device holds it.</summary>
    public void Release(Guid table, string device)
    {
        bool released;
        lock (_gate)
            released = _locks.TryGetValue(table, out var held) && held.Holder.Device == device && _locks.Remove(table);
        if (released) Changed?.Invoke();
    }

    /// <summary>Gives back every table the device holds.</summary>
    public void ReleaseAll(string device)
    {
        int released;
        lock (_gate)
        {
            var mine = _locks.Where(l => l.Value.Holder.Device == device).Select(l => l.Key).ToList();
            mine.ForEach(table => _locks.Remove(table));
            released = mine.Count;
        }
        if (released > 0) Changed?.Invoke();
    }

    /// <summary>Every live lock, for drawing who holds which table.</summary>
    public IReadOnlyList<(Guid Table, TableLockHolder Holder)> Snapshot()
    {
        var now = _clock.Now;
        lock (_gate)
            return _locks.Where(l => l.Value.Touched + Expiry >= now).Select(l => (l.Key, l.Value.Holder)).ToList();
    }

    /// <summary>The holder whose lock has not expired; an expired one is dropped.</summary>
    private TableLockHolder? Live(Guid table, DateTime now)
    {
        if (!_locks.TryGetValue(table, out var held)) return null;
        if (held.Touched + Expiry >= now) return held.Holder;
        _locks.Remove(table);
        return null;
    }
}
