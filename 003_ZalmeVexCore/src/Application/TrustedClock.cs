using ZalmeVex.Core.Ports;

namespace ZalmeVex.Core.Application;

/// <summary>
/// The machine's clock put right by the best time source that answered: <see cref="ClockSync"/>
/// finds how far the machine is off and the till reads its time through here. Until a source has
/// answered, the machine's own time is used and the clock is not trusted.
/// </summary>
public sealed class TrustedClock : IClock
{
    private long _offsetTicks;
    private volatile string? _source;
    private volatile bool _asked;

    /// <summary>How far the trusted time is ahead of the machine's (negative when behind).</summary>
    public TimeSpan Offset => new(Interlocked.Read(ref _offsetTicks));

    /// <summary>The source that last answered; null when none has.</summary>
    public string? Source => _source;

    /// <summary>A source has answered, so the time is known rather than the machine's guess.</summary>
    public bool IsTrusted => _source is not null;

    /// <summary>The sources were asked at least once, whether any answered or not.</summary>
    public bool WasAsked => _asked;

    public DateTime Now => DateTime.Now + Offset;
    public DateTime UtcNow => DateTime.UtcNow + Offset;

    /// <summary>A source told the time (UTC): the offset follows it.</summary>
    public void Sync(DateTime utc, string source)
    {
        Interlocked.Exchange(ref _offsetTicks, (utc.ToUniversalTime() - DateTime.UtcNow).Ticks);
        _source = source;
        _asked = true;
    }

    /// <summary>The sources were asked and none answered: the last offset stays.</summary>
    public void MarkAsked() => _asked = true;

    /// <summary>"Stratus: часовникот на компјутерот заостанува 3 мин." and the like.</summary>
    public string Describe()
    {
        if (_source is not { } source)
            return "Ниту еден извор на време не одговори; се користи часовникот на компјутерот.";
        var off = Offset;
        var minutes = (int)Math.Round(off.Duration().TotalMinutes);
        return minutes == 0
            ? $"{source}: часовникот на компјутерот е точен."
            : $"{source}: часовникот на компјутерот {(off > TimeSpan.Zero ? "заостанува" : "брза")} {minutes} мин.";
    }
}
