/*
 * Takings for the Since–Until window: bill count, total, cash, card and invoice amounts, plus open
 * bill count and total.
 */
using ZalmeVex.Core.Domain;

namespace ZalmeVex.Core.Ports;

public sealed record ShiftTakings(
    DateTime Since,
    DateTime Until,
    int Bills,
    Money Total,
    Money Cash,
    Money Card,
    Money Invoice,
    int OpenBills,
    Money OpenTotal);
