using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Core.Application;

/// <summary>
/// The business day new bills belong to: the one the clock is in, or the next one once that day
/// has been closed with the Z report.
/// </summary>
public sealed class TradingDay
{
    private readonly BusinessDay _businessDay;
    private readonly IDocumentStore _documents;
    private readonly IClock _clock;

    public TradingDay(BusinessDay businessDay, IDocumentStore documents, IClock clock)
    {
        _businessDay = businessDay;
        _documents = documents;
        _clock = clock;
    }

    /// <summary>Today's trading day; a closed day hands over to the next.</summary>
    public async Task<DateOnly> TodayAsync(CancellationToken cancellationToken = default)
    {
        var day = _businessDay.DateOf(_clock.Now);
        return await _documents.IsDayClosedAsync(day, cancellationToken).ConfigureAwait(false)
            ? day.AddDays(1)
            : day;
    }
}
