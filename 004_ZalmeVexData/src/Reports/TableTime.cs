/*
 * Immutable per-user report row with bill count, average and longest durations, and a Money total.
 */
namespace ZalmeVex.Data.Reports;

using ZalmeVex.Core.Domain;

public readonly record struct TableTime(
    long UserId,
    string Name,
    int Bills,
    TimeSpan Average,
    TimeSpan Longest,
    Money Total);
