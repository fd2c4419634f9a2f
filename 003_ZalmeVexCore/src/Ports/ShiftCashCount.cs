/*
 * Immutable record of a user's cash count for a business date.
 */
using ZalmeVex.Core.Domain;

namespace ZalmeVex.Core.Ports;

public sealed record ShiftCashCount(
    Guid Id, long UserId, DateOnly BusinessDate, DateTime Since, DateTime CountedAt,
    Money Expected, Money Counted, IReadOnlyDictionary<int, int> Notes)
{
    /// <summary>
    /// Recomputed on every read as Counted minus Expected.
    /// </summary>
    public Money Difference => Counted - Expected;
}
