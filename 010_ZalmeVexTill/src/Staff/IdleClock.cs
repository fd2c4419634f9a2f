namespace ZalmeVex.Till;

/// <summary>
/// Counts the time since the last touch and says when to log out: once the timeout passed with
/// no touch and logging out is allowed now. A zero timeout never logs out.
/// </summary>
public sealed class IdleClock
{
    private readonly Func<TimeSpan> _timeout;
    private readonly Func<long> _now;
    private long _touched;

    /// <param name="timeout">The terminal's timeout, read at every check.</param>
    /// <param name="now">Milliseconds of a steady clock; null uses <see cref="Environment.TickCount64"/>.</param>
    public IdleClock(Func<TimeSpan> timeout, Func<long>? now)
    {
        _timeout = timeout;
        _now = now ?? (() => Environment.TickCount64);
        _touched = _now();
    }

    /// <summary>Whether logging out may happen now (e.g. not on the login screen or under a dialog).</summary>
    public Func<bool>? MayLogOut { get; set; }

    /// <summary>Activity: the count starts again.</summary>
    public void Touched() => _touched = _now();

    /// <summary>True once when it is time to log out; the count then starts again.</summary>
    public bool Check()
    {
        var timeout = _timeout();
        if (timeout <= TimeSpan.Zero || _now() - _touched < (long)timeout.TotalMilliseconds) return false;
        if (MayLogOut?.Invoke() == false)
        {
            Touched();
            return false;
        }
        Touched();
        return true;
    }
}
