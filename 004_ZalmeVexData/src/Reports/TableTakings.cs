/*
 * Immutable report row holding a bill count and a Money total.
 */
namespace ZalmeVex.Data.Reports;

using ZalmeVex.Core.Domain;

public readonly record struct TableTakings(int Bills, Money Total);
