using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;

namespace ZalmeVex.Till;

/// <summary>The sums of a bill split by lines or by guests.</summary>
public static class SplitRules
{
    /// <summary>What <paramref name="quantity"/> of the line costs, its discount included.</summary>
    public static decimal PortionTotal(DocumentLine line, decimal quantity) =>
        LinePricing.LineTotal(line.UnitPrice, Quantity.FromDecimal(quantity), line.DiscountKind, line.DiscountPercent,
            line.Quantity.IsZero || line.DiscountKind != DiscountKind.Amount
                ? line.DiscountAmount
                : Money.FromDecimal(line.DiscountAmount.Amount * quantity / line.Quantity.Value)).Amount;
}
