/*
 * Immutable product record holding price, VAT data, stock and button colour; GroupColor defaults
 * to null.
 */
using ZalmeVex.Core.Domain;

namespace ZalmeVex.Core.Ports;

public sealed record ProductInfo(
    long Id, string Code, string Name, string ShortName, long? GroupId, string Uom,
    Money Price, Percent VatRate, VatGroup VatGroup, bool MadeInMk, string ButtonColor, Quantity Stock,
    string? GroupColor = null);
