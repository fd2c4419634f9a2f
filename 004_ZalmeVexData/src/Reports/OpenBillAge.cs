/*
 * Immutable report row for one bill identified by Guid, with table, user, open time, age, total,
 * round count and paying flag.
 */
namespace ZalmeVex.Data.Reports;

using ZalmeVex.Core.Domain;

public readonly record struct OpenBillAge(
    Guid Id,
    string TableName,
    string User,
    DateTime OpenedAt,
    TimeSpan Age,
    Money Total,
    int Rounds,
    bool IsPaying);
