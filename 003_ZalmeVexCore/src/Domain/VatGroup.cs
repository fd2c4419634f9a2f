/*
 * Four VAT groups; VatRules assigns G to sellers who pay no VAT.
 */
namespace ZalmeVex.Core.Domain;

public enum VatGroup
{
    A,
    B,
    V,
    G
}
