/*
 * Bundles three Money amounts, cash, service-in and service-out, into one immutable value.
 */
using ZalmeVex.Core.Domain;

namespace ZalmeVex.Core.Ports;

public readonly record struct FiscalCashInDevice(Money Cash, Money ServiceIn, Money ServiceOut);
