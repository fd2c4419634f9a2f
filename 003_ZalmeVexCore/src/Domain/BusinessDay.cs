namespace ZalmeVex.Core.Domain;

/// <summary>
/// Определяет бизнес-день: от времени начала до того же времени следующего календарного дня
/// (по умолчанию с 05:00).
/// </summary>
public sealed class BusinessDay
{
    /// <summary>
    /// Kept as ticks so Volatile can read and write the whole value in one step.
    /// </summary>
    private long _startTicks;

    public BusinessDay(TimeOnly start)
    {
        Start = start;
    }

    public TimeOnly Start
    {
        get => new(Volatile.Read(in _startTicks));
        set => Volatile.Write(ref _startTicks, value.Ticks);
    }

    public static readonly TimeOnly DefaultStart = new(5, 0);

    /// <summary>
    /// К какому бизнес-дню относится момент времени.
    /// Момент до границы дня относится к предыдущему бизнес-дню.
    /// </summary>
    public DateOnly DateOf(DateTime moment)
    {
        var candidate = DateOnly.FromDateTime(moment);
        // With a 05:00 start, 2026-07-16 03:30 belongs to business day 2026-07-15.
        return TimeOnly.FromDateTime(moment) < Start ? candidate.AddDays(-1) : candidate;
    }

    /// <summary>
    /// Период бизнес-дня. Например, для 2026-07-15 при начале в 05:00:
    /// 15.07 05:00:00 — 16.07 04:59:59 (включительно до секунды).
    /// </summary>
    public (DateTime From, DateTime To) RangeOf(DateOnly businessDate)
    {
        var from = businessDate.ToDateTime(Start);
        // The end is one second before the next day's start; Contains compares against that
        // next start exclusively with <.
        var to = from.AddDays(1).AddSeconds(-1);
        return (from, to);
    }

    public bool Contains(DateOnly businessDate, DateTime moment)
    {
        var (from, _) = RangeOf(businessDate);
        return moment >= from && moment < from.AddDays(1);
    }
}
