/*
 * Holds two optional identifier strings, either of which may be null.
 */
namespace ZalmeVex.Core.Ports;

public sealed record FiscalTaxNumbers(string? TaxNumber, string? VatNumber);
