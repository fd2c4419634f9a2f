namespace ZalmeVex.Core.Application;

/// <summary>
/// Guesses against one keypad: after <see cref="MaxFailures"/> wrong PINs in a row the keypad
/// takes no PIN for <see cref="LockTime"/>. A right PIN starts the count again.
/// </summary>
public sealed class PinLock
{
    /// <summary>How many wrong PINs in a row lock the keypad.</summary>
    public const int MaxFailures = 5;

    /// <summary>How long a locked keypad waits.</summary>
    public static readonly TimeSpan LockTime = TimeSpan.FromMinutes(5);

    private readonly Lock _gate = new();
    private int _failures;
    private DateTime? _until;

    /// <summary>How long the keypad stays locked from now; null when it takes PINs.</summary>
    public TimeSpan? LockedFor(DateTime now)
    {
        lock (_gate)
            return _until is { } until && until > now ? until - now : null;
    }

    /// <summary>Counts a wrong PIN. True when this one locked the keypad.</summary>
    public bool Failed(DateTime now)
    {
        lock (_gate)
        {
            if (++_failures < MaxFailures) return false;
            _failures = 0;
            _until = now + LockTime;
            return true;
        }
    }

    /// <summary>A right PIN: the count starts again.</summary>
    public void Succeeded()
    {
        lock (_gate)
        {
            _failures = 0;
            _until = null;
        }
    }
}
