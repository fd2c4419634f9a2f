using ZalmeVex.Core.Domain;

namespace ZalmeVex.Core.Application;

/// <summary>Одна строка таблицы НДС для чека: группа, ставка, основа, НДС, итог.</summary>
public sealed record InvoiceVatRow(
    VatGroup Group, Percent Rate, Money Base, Money VatAmount, Money Total);
