namespace ZalmeVex.Core.Ports;

using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;

/// <summary>The outcome of a fiscal report.</summary>
/// <param name="Success">Whether the device accepted the report.</param>
/// <param name="Number">The running report number on the device.</param>
/// <param name="Total">The day's total.</param>
/// <param name="ByVatGroup">The totals per VAT group.</param>
/// <param name="ErrorMessage">What went wrong, in human terms.</param>
public sealed record FiscalReportResult(
    bool Success,
    int Number,
    Money Total,
    IReadOnlyDictionary<VatGroup, Money> ByVatGroup,
    string? ErrorMessage = null)
{
    /// <summary>A failed result.</summary>
    public static FiscalReportResult Failed(string message) =>
        new(false, 0, Money.Zero, new Dictionary<VatGroup, Money>(), message);
}

/// <summary>Where a device stands at this moment.</summary>
/// <param name="IsOnline">Whether the device is talking to us.</param>
/// <param name="HasPaper">Whether there is paper left.</param>
/// <param name="ReceiptIsOpen">Whether a receipt is half-way through printing.</param>
/// <param name="Message">What the device is shouting about.</param>
public sealed record FiscalDeviceStatus(
    bool IsOnline,
    bool HasPaper,
    bool ReceiptIsOpen,
    string? Message = null);

/// <summary>What the device actually needs to print a receipt.</summary>
/// <param name="DocumentId">The document id.</param>
/// <param name="IsVoid">Whether this is a void rather than a sale.</param>
/// <param name="Lines">The lines.</param>
/// <param name="Payments">The payments.</param>
public sealed record FiscalReceipt(
    Guid DocumentId,
    bool IsVoid,
    IReadOnlyList<FiscalReceiptLine> Lines,
    IReadOnlyList<FiscalPayment> Payments)
{
    /// <summary>The footer width in columns.</summary>
    public const int FooterWidth = 30;

    /// <summary>The grand total, summed over the lines.</summary>
    public Money Total => Lines.Aggregate(Money.Zero, (sum, line) => sum + line.Total);

    /// <summary>Trailing lines printed as the receipt footer; empty by default.</summary>
    public IReadOnlyList<string> Footer { get; init; } = Array.Empty<string>();
}

/// <summary>One line of a receipt.</summary>
/// <param name="Name">What the cashier reads.</param>
/// <param name="VatGroup">The fiscal VAT group.</param>
/// <param name="UnitPrice">The unit price.</param>
/// <param name="Quantity">The quantity.</param>
/// <param name="Discount">The discount percentage, zero for none.</param>
/// <param name="MadeInMk">The Macedonian-product marking.</param>
public sealed record FiscalReceiptLine(
    string Name,
    VatGroup VatGroup,
    Money UnitPrice,
    Quantity Quantity,
    Percent Discount,
    bool MadeInMk)
{
    /// <summary>The line total.</summary>
    public Money Total => LinePricing.LineTotal(UnitPrice, Quantity,
        Discount.IsZero ? DiscountKind.None : DiscountKind.Percent, Discount, Money.Zero);
}

/// <summary>One tender.</summary>
/// <param name="Type">The tender.</param>
/// <param name="Amount">The amount tendered.</param>
public sealed record FiscalPayment(PaymentType Type, Money Amount);
