using System.Text.Json;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Core.Application;

/// <summary>
/// What an invoice prints above and below its lines: the company, its header and footer text, the
/// logo, the numbering, the payment term and which lines of signature and words show. Stratus sends
/// one (kept under <see cref="StratusKey"/>); a till without Stratus writes its own
/// (<see cref="LocalKey"/>).
/// </summary>
public sealed record InvoiceHeader
{
    public const string StratusKey = "invoice.header";
    public const string LocalKey = "invoice.header.local";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public long DocTypeId { get; init; }
    public string DocTypeName { get; init; } = string.Empty;
    public string WarehouseCode { get; init; } = string.Empty;
    /// <summary>The invoice number's shape: {NUMBER}, {LONG_YEAR} and {SHORT_YEAR} are filled in.</summary>
    public string NumberTemplate { get; init; } = string.Empty;
    public string CompanyName { get; init; } = string.Empty;
    public string CompanyEdb { get; init; } = string.Empty;
    public string HeaderText { get; init; } = string.Empty;
    public string FooterText { get; init; } = string.Empty;
    public string LogoName { get; init; } = string.Empty;
    public string LogoBase64 { get; init; } = string.Empty;
    public string LogoStamp { get; init; } = string.Empty;
    /// <summary>Days until payment is due; 0 for none.</summary>
    public int DaysValue { get; init; }
    public bool ShowTotalWithWords { get; init; } = true;
    public bool ShowIssuedBy { get; init; } = true;
    public bool ShowReceivedBy { get; init; } = true;
    public DateTime DownloadedAt { get; init; }
    /// <summary>This till's own header, typed in on the till rather than taken from Stratus.</summary>
    public bool IsLocal { get; init; }

    /// <summary>The logo's picture bytes, or null without a (readable) logo.</summary>
    public byte[]? Logo
    {
        get
        {
            if (string.IsNullOrWhiteSpace(LogoBase64)) return null;
            try { return Convert.FromBase64String(LogoBase64); }
            catch (FormatException) { return null; }
        }
    }

    /// <summary>The invoice number for the number and year by the template; "number/year" without one.</summary>
    public string Number(long number, int year)
    {
        var template = string.IsNullOrWhiteSpace(NumberTemplate) ? "{NUMBER}/{LONG_YEAR}" : NumberTemplate;
        return template
            .Replace("{NUMBER}", number.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal)
            .Replace("{LONG_YEAR}", year.ToString("0000", System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal)
            .Replace("{SHORT_YEAR}", (year % 100).ToString("00", System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal);
    }

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>The header kept as JSON, or null when the text is empty or not a header.</summary>
    public static InvoiceHeader? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<InvoiceHeader>(json, Json); }
        catch (JsonException) { return null; }
    }

    /// <summary>The header invoices use: the one from Stratus, else this till's own, else null.</summary>
    public static async Task<InvoiceHeader?> InUseAsync(ISettingsStore settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return FromJson(await settings.GetAsync(StratusKey, cancellationToken).ConfigureAwait(false))
            ?? FromJson(await settings.GetAsync(LocalKey, cancellationToken).ConfigureAwait(false));
    }
}

/// <summary>One line of a printed invoice.</summary>
public sealed record InvoiceSheetLine(int No, string Code, string Name, string Uom, Quantity Quantity, Money UnitPrice,
    Percent Discount, VatGroup VatGroup, Percent VatRate, Money Total);

/// <summary>
/// An invoice laid out for printing: the header, the buyer, the lines of the bill, the VAT table
/// and the totals. Prices include VAT, so each rate's VAT is taken out of its lines' total.
/// </summary>
public sealed record InvoiceSheet(
    string Number,
    DateOnly Date,
    DateOnly DueDate,
    InvoiceHeader Header,
    CustomerInfo Customer,
    IReadOnlyList<InvoiceSheetLine> Lines,
    IReadOnlyList<InvoiceVatRow> Vat,
    Money Discount,
    Money Base,
    Money VatTotal,
    Money Total,
    string TotalInWords,
    string Reference,
    string IssuedBy)
{
    public static InvoiceSheet From(Document document, CustomerInfo customer, InvoiceHeader header, string number, DateOnly date,
        string issuedBy)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(customer);
        ArgumentNullException.ThrowIfNull(header);
        var active = document.ActiveLines;
        var lines = active.Select((line, index) => new InvoiceSheetLine(
            index + 1, line.Code, line.Name, line.Uom, line.Quantity, line.UnitPrice,
            line.DiscountAsPercent, line.VatGroup, line.VatRate, line.Total)).ToList();
        var vat = active
            .GroupBy(line => (line.VatGroup, line.VatRate))
            .OrderBy(g => g.Key.VatGroup)
            .Select(g =>
            {
                var total = g.Aggregate(Money.Zero, (sum, line) => sum + line.Total);
                var rate = g.Key.VatRate.Hundredths;
                var tax = new Money((long)Math.Round(total.Minor * (decimal)rate / (10000m + rate), MidpointRounding.AwayFromZero));
                return new InvoiceVatRow(g.Key.VatGroup, g.Key.VatRate, total - tax, tax, total);
            })
            .ToList();
        var discount = active.Aggregate(Money.Zero, (sum, line) =>
            sum + LinePricing.LineTotal(line.UnitPrice, line.Quantity, DiscountKind.None, Percent.Zero, Money.Zero) - line.Total);
        var total = document.Total;
        return new InvoiceSheet(
            number, date, date.AddDays(Math.Max(0, header.DaysValue)), header, customer, lines, vat, discount,
            vat.Aggregate(Money.Zero, (sum, row) => sum + row.Base),
            vat.Aggregate(Money.Zero, (sum, row) => sum + row.VatAmount),
            total,
            AmountInWords.Denars(total),
            document.Number is { } bill ? $"Сметка бр. {bill}" : string.Empty,
            issuedBy);
    }
}
