namespace ZalmeVex.Core.Ports;

/// <summary>
/// Per operator shift answers: when the shift began and what was taken in
/// it. Port—adapters under Infrastructure/.
/// </summary>
public interface IShiftStore
{
    /// <summary>
    /// When this operator's shift began on this date: the start of their
    /// earliest order of the business day, else the β‑band start.
    /// </summary>
    Task<DateTime> ShiftStartAsync(
        long userId, DateOnly businessDate, DateTime dayStart,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// What was taken in the window, in the three kinds the count reports:
    /// fiscalised takings, giftcard takings and receivables received. The
    /// window is half-open—begins [since,until)—so two counts never aim
    /// their takings twice.
    /// </summary>
    Task<ShiftTakings> TakingsAsync(
        long userId, DateTime since, DateTime until,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Keeps one count, in full.
    /// </summary>
    Task SaveCountAsync(ShiftCashCount count, CancellationToken cancellationToken = default);
}
