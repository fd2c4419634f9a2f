using ZalmeVex.Core.Application;

namespace ZalmeVex.Web;

public sealed record PhoneSettings(int IdleSeconds = ZalmeVex.Data.TerminalSettings.DefaultAutoLogoutSeconds);

/// Who is using each phone, today
public sealed class PhoneLogins
{
    private readonly Lock _gate = new();
    /// <summary>
    /// One entry per phone; a new login on the same phone replaces the old one.
    /// </summary>
    private readonly Dictionary<Guid, (long UserId, DateOnly Day)> _logins = [];

    public void Remember(Guid phoneId, long userId, DateOnly businessDay)
    {
        using var _ = _gate.EnterScope();
        _logins[phoneId] = (userId, businessDay);
    }

    public void Forget(Guid phoneId)
    {
        using var _ = _gate.EnterScope();
        _logins.Remove(phoneId);
    }

    /// Who is at the phone now. null: nobody, or somebody from a day that has ended
    public long? Who(Guid phoneId, DateOnly businessDay)
    {
        using var _ = _gate.EnterScope();
        // A login from another business day reads as nobody, though the entry stays until Forget
        // or a new Remember.
        return _logins.TryGetValue(phoneId, out var login) && login.Day == businessDay
            ? login.UserId : null;
    }
}

/// One PIN lock per phone
public sealed class PhonePinLocks
{
    private readonly Lock _gate = new();
    private readonly Dictionary<Guid, PinLock> _locks = [];

    /// <summary>
    /// Each phone always gets the same PinLock instance, created on first request, so its state
    /// carries across calls.
    /// </summary>
    public PinLock For(Guid phoneId)
    {
        using var _ = _gate.EnterScope();
        if (!_locks.TryGetValue(phoneId, out var pin))
            _locks[phoneId] = pin = new PinLock();
        return pin;
    }
}
