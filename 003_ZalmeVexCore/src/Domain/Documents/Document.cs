namespace ZalmeVex.Core.Domain.Documents;

/// <summary>
/// A bill: its header (the document row), its lines in line order and its payments. Lines are
/// sent to the kitchen in rounds; a line still in round 0 has not been sent yet.
/// </summary>
public sealed class Document
{
    private readonly List<DocumentLine> _lines = new();
    private readonly List<Payment> _payments = new();

    public Guid Id { get; init; }
    public DocumentKind Kind { get; init; }
    public DocumentStatus Status { get; private set; }
    public DateOnly BusinessDate { get; set; }
    public Guid TerminalId { get; init; }
    public long OwnerUserId { get; set; }
    public Guid? TableId { get; set; }
    public string TableName { get; set; } = string.Empty;
    public Guid? CustomerId { get; set; }
    public Guid? OriginalDocumentId { get; init; }
    public Guid? SplitFromDocumentId { get; init; }
    public DateTime OpenedAt { get; init; }
    public long Version { get; set; }
    public int Guests { get; set; }
    public DateTime? PreBillPrintedAt { get; set; }
    public int PreBillCopies { get; set; }
    /// <summary>The shop number, given when the document closes.</summary>
    public int? Number { get; private set; }
    public FiscalMode? FiscalMode { get; private set; }
    public DateTime? ClosedAt { get; private set; }

    /// <summary>Every line, cancelled ones included.</summary>
    public IReadOnlyList<DocumentLine> Lines => _lines;

    /// <summary>The lines that count: not cancelled.</summary>
    public IReadOnlyList<DocumentLine> ActiveLines => _lines.Where(l => l.Status == LineStatus.Active).ToList();

    /// <summary>Active lines not yet sent (round 0).</summary>
    public IEnumerable<DocumentLine> CurrentRound => ActiveLines.Where(l => l.Round == 0);

    public IReadOnlyList<Payment> Payments => _payments;

    /// <summary>The sum of the active lines' totals.</summary>
    public Money Total => ActiveLines.Aggregate(Money.Zero, (sum, l) => sum + l.Total);

    /// <summary>No active line.</summary>
    public bool IsEmpty => ActiveLines.Count == 0;

    /// <summary>Some active line belongs to a guest (seat).</summary>
    public bool IsSplitByGuest => ActiveLines.Any(l => l.GuestNo is not null);

    /// <summary>The guest numbers that have active lines, in ascending order.</summary>
    public IEnumerable<int> GuestsWithLines =>
        ActiveLines.Where(l => l.GuestNo is not null).Select(l => l.GuestNo!.Value).Distinct().Order();

    public void AddLine(DocumentLine line) => _lines.Add(line);

    /// <summary>
    /// Builds a stored document from its header plus what only the store sets: status, number,
    /// fiscal mode, closing time, lines and payments.
    /// </summary>
    public static Document Rehydrate(Document header, DocumentStatus status, int? number, FiscalMode? fiscalMode,
        DateTime? closedAt, IEnumerable<DocumentLine> lines, IEnumerable<Payment> payments)
    {
        var document = new Document
        {
            Id = header.Id,
            Kind = header.Kind,
            BusinessDate = header.BusinessDate,
            TerminalId = header.TerminalId,
            OwnerUserId = header.OwnerUserId,
            TableId = header.TableId,
            TableName = header.TableName,
            CustomerId = header.CustomerId,
            OriginalDocumentId = header.OriginalDocumentId,
            SplitFromDocumentId = header.SplitFromDocumentId,
            OpenedAt = header.OpenedAt,
            Version = header.Version,
            Guests = header.Guests,
            PreBillPrintedAt = header.PreBillPrintedAt,
            PreBillCopies = header.PreBillCopies,
            Status = status,
            Number = number,
            FiscalMode = fiscalMode,
            ClosedAt = closedAt
        };
        document._lines.AddRange(header._lines);
        document._lines.AddRange(lines);
        document._payments.AddRange(header._payments);
        document._payments.AddRange(payments);
        return document;
    }
}

/// <summary>
/// One line of a bill (a document_line row). Quantity is in thousandths, prices in minor units.
/// </summary>
public sealed class DocumentLine
{
    public Guid Id { get; init; }
    public long ProductId { get; init; }
    public string Code { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Uom { get; init; } = string.Empty;
    public Money UnitPrice { get; init; }
    public VatGroup VatGroup { get; init; }
    public Percent VatRate { get; init; }
    public bool MadeInMk { get; init; }
    public Quantity Quantity { get; set; }
    public DiscountKind DiscountKind { get; set; }
    public Percent DiscountPercent { get; set; }
    public Money DiscountAmount { get; set; }
    /// <summary>The kitchen round the line went out in; 0 while not yet sent.</summary>
    public int Round { get; set; }
    public LineStatus Status { get; set; }
    public Guid? MovedFromLineId { get; init; }
    public Guid? MergedFromDocumentId { get; init; }
    public string MergedFromTable { get; init; } = string.Empty;
    public int? GuestNo { get; set; }
    public string? PriceRule { get; set; }
    public string? Comment { get; set; }
    public Guid? ParentLineId { get; init; }
    public long AddedByUserId { get; init; }
    public DateTime AddedAt { get; init; }

    /// <summary>The line's total after its discount.</summary>
    public Money Total => LinePricing.LineTotal(UnitPrice, Quantity, DiscountKind, DiscountPercent, DiscountAmount);

    /// <summary>Sent to the kitchen (round 1 or later).</summary>
    public bool IsConfirmed => Round > 0;

    /// <summary>The discount as a percent: a percent discount as given, an amount as its share of the gross.</summary>
    public Percent DiscountAsPercent
    {
        get
        {
            if (DiscountKind == DiscountKind.Percent) return DiscountPercent;
            if (DiscountKind != DiscountKind.Amount) return Percent.Zero;
            var gross = LinePricing.LineTotal(UnitPrice, Quantity, DiscountKind.None, Percent.Zero, Money.Zero);
            return gross.IsZero ? Percent.Zero
                : new Percent((int)Math.Round(DiscountAmount.Minor * 10000m / gross.Minor, MidpointRounding.AwayFromZero));
        }
    }
}

/// <summary>One payment on a bill; Change is what went back on cash.</summary>
public sealed record Payment(PaymentType Type, Money Amount, Money Tendered, Money Change);

/// <summary>
/// The money rules of one line. Amounts round half away from zero to whole hundredths.
/// </summary>
public static class LinePricing
{
    /// <summary>
    /// Unit price times quantity, rounded to hundredths, less the discount: a percent of that
    /// gross (a negative percent is a surcharge), or a fixed amount.
    /// </summary>
    public static Money LineTotal(Money unitPrice, Quantity quantity, DiscountKind kind, Percent percent, Money amount)
    {
        var gross = RoundDiv((decimal)unitPrice.Minor * quantity.Thousandths, 1000m);
        return kind switch
        {
            DiscountKind.Percent => new Money(gross - RoundDiv(gross * (decimal)percent.Hundredths, 10000m)),
            DiscountKind.Amount => new Money(gross - amount.Minor),
            _ => new Money(gross)
        };
    }

    /// <summary>
    /// The unit price after a percent discount (positive) or surcharge (negative).
    /// </summary>
    public static Money UnitPriceAfterDiscount(Money price, Percent percent) =>
        new(price.Minor - RoundDiv(price.Minor * (decimal)percent.Hundredths, 10000m));

    private static long RoundDiv(decimal value, decimal by) =>
        (long)Math.Round(value / by, MidpointRounding.AwayFromZero);
}
