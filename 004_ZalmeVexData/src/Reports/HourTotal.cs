/*
 * Immutable report row holding an hour number, a line count and a Money total.
 */
namespace ZalmeVex.Data.Reports;

using ZalmeVex.Core.Domain;

public readonly record struct HourTotal(
    int Hour,
    int Lines,
    Money Total);
