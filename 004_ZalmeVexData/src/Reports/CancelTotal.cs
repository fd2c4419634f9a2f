/*
 * Immutable report row pairing a user's id and name with a line count and Money value.
 */
namespace ZalmeVex.Data.Reports;

using ZalmeVex.Core.Domain;

public readonly record struct CancelTotal(
    long UserId,
    string Name,
    int Lines,
    Money Value);
