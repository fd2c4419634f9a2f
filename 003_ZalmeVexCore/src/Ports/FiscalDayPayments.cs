/*
 * Groups four Money payment totals with two integer counters into one immutable record.
 */
using ZalmeVex.Core.Domain;

namespace ZalmeVex.Core.Ports;

public sealed record FiscalDayPayments(
    Money Cash, Money Credit, Money Card, Money Cheque,
    int LastClosure, int NextReceipt);
