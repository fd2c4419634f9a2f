using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Till;

/// <summary>One bill in full for the details sheet: its facts, lines, totals and payments.</summary>
public sealed record BillDetails(string Title, IReadOnlyList<(string Label, string Value)> Facts,
    IReadOnlyList<BillDetailLine> Lines, IReadOnlyList<(string Label, string Value)> Totals,
    IReadOnlyList<(string Label, string Value)> Payments);

/// <summary>One line of <see cref="BillDetails"/>, in the sheet's columns; a cancelled line is shown lighter.</summary>
public sealed record BillDetailLine(string Round, string Name, string Quantity, string Price, string Discount, string Vat,
    string Total, string AddedBy, bool Cancelled);

/// <summary>The details of a bill (open or closed) as the sheet shows them.</summary>
public static class ClosedBillDetails
{
    /// <summary>The bill's details; null when it is gone.</summary>
    public static async Task<BillDetails?> LoadAsync(IServiceProvider services, ClosedDocumentInfo bill) =>
        await DetailsAsync(services, bill.Id).ConfigureAwait(false);

    /// <summary>The details of the bill with this id; null when it is gone.</summary>
    public static async Task<BillDetails?> DetailsAsync(IServiceProvider services, Guid documentId)
    {
        if (await services.GetRequiredService<IDocumentStore>().GetAsync(documentId).ConfigureAwait(false) is not { } document)
            return null;
        var users = services.GetRequiredService<IMasterDataStore>();
        var names = new Dictionary<long, string>();
        async Task<string> NameAsync(long id)
        {
            if (!names.TryGetValue(id, out var name))
                names[id] = name = (await users.GetUserAsync(id).ConfigureAwait(false))?.DisplayName ?? id.ToString();
            return name;
        }

        var lines = new List<BillDetailLine>();
        foreach (var line in document.Lines)
            lines.Add(new BillDetailLine(line.Round == 0 ? "—" : line.Round.ToString(), line.Name, QuantityRules.Format(line.Quantity.Value),
                MoneyText.Format(line.UnitPrice), line.DiscountKind switch
                {
                    DiscountKind.Percent => $"{line.DiscountPercent.Value:0.##}%",
                    DiscountKind.Amount => MoneyText.Format(line.DiscountAmount),
                    _ => string.Empty,
                }, line.VatGroup.ToString(), MoneyText.Format(line.Total), await NameAsync(line.AddedByUserId).ConfigureAwait(false),
                line.Status == LineStatus.Cancelled));
        var facts = new List<(string, string)>
        {
            ("Маса", ClosedBillVoiding.TableName(document.TableName)),
            ("Келнер", await NameAsync(document.OwnerUserId).ConfigureAwait(false)),
            ("Отворена", document.OpenedAt.ToString("dd.MM.yyyy HH:mm")),
        };
        if (document.ClosedAt is { } closed) facts.Add(("Затворена", closed.ToString("dd.MM.yyyy HH:mm")));
        if (document.Guests > 0) facts.Add(("Гости", document.Guests.ToString()));
        if (document.FiscalMode is { } mode) facts.Add(("Сметка", ModeText(mode)));
        var gross = document.ActiveLines.Aggregate(Money.Zero, (sum, l) =>
            sum + LinePricing.LineTotal(l.UnitPrice, l.Quantity, DiscountKind.None, Percent.Zero, Money.Zero));
        var totals = new List<(string, string)> { ("Вкупно", MoneyText.Format(document.Total)) };
        if (gross != document.Total) totals.Add(("Попуст", MoneyText.Format(gross - document.Total)));
        var payments = document.Payments.Select(p => (PaymentText(p.Type), MoneyText.Format(p.Amount)
            + (p.Change.IsZero ? string.Empty : $" (примено {MoneyText.Format(p.Tendered)}, кусур {MoneyText.Format(p.Change)})"))).ToList();
        var title = (document.Kind == DocumentKind.Void ? "Сторно" : "Сметка")
            + (document.Number is { } number ? $" бр. {number}" : string.Empty);
        return new BillDetails(title, facts, lines, totals, payments);
    }

    internal static string ModeText(FiscalMode mode) => mode switch
    {
        FiscalMode.Fiscal => "Фискална",
        FiscalMode.Invoice => "Фактура",
        _ => "Нефискална",
    };

    internal static string PaymentText(PaymentType type) => type switch
    {
        PaymentType.Card => "Картичка",
        PaymentType.Invoice => "Фактура",
        _ => "Готовина",
    };
}

/// <summary>
/// The closed bills of a period and their void (storno): a supervisor allows it, the storno
/// carries the bill's lines and payments, is printed on the fiscal device when the bill was
/// fiscal, and closes as a void of the bill.
/// </summary>
public sealed class ClosedBillVoiding(IServiceProvider services, ITillDialogs dialogs, UserInfo user)
{
    private readonly IDocumentStore _documents = services.GetRequiredService<IDocumentStore>();
    private readonly IClock _clock = services.GetRequiredService<IClock>();

    /// <summary>Today's trading day (after the day's Z, the next).</summary>
    public Task<DateOnly> TodayAsync() => services.GetRequiredService<TradingDay>().TodayAsync();

    /// <summary>The closed bills of the days, newest first: all for a supervisor, else the user's own.</summary>
    public async Task<IReadOnlyList<ClosedDocumentInfo>> BetweenAsync(DateOnly first, DateOnly last) =>
        (await _documents.GetClosedAsync(first <= last ? first : last, first <= last ? last : first,
            user.IsSupervisor ? null : user.Id).ConfigureAwait(false))
        .OrderByDescending(b => b.ClosedAt).ToList();

    /// <summary>The table of the bill, or "Брза продажба".</summary>
    public static string TableOf(ClosedDocumentInfo bill) => TableName(bill.TableName);

    internal static string TableName(string? table) => string.IsNullOrWhiteSpace(table) ? "Брза продажба" : table;

    /// <summary>The state column: a storno, a voided bill, or how it was closed.</summary>
    public static string Describe(ClosedDocumentInfo bill) =>
        bill.Kind == DocumentKind.Void ? "Сторно"
        : bill.VoidedByNumber is { } storno ? $"Сторнирана (бр. {storno})"
        : ClosedBillDetails.ModeText(bill.FiscalMode);

    /// <summary>Whether the bill no longer counts: voided, or a storno itself.</summary>
    public static bool IsSpent(ClosedDocumentInfo bill) => bill.Kind == DocumentKind.Void || bill.VoidedByNumber is not null;

    /// <summary>Whether the bill may be voided: a sale not voided yet.</summary>
    public static bool MayVoid(ClosedDocumentInfo? bill) => bill is { Kind: DocumentKind.Receipt, VoidedByNumber: null };

    /// <summary>Voids the bill once a supervisor allowed and the user confirmed it. True when the storno closed.</summary>
    public async Task<bool> VoidAsync(object owner, ClosedDocumentInfo bill)
    {
        if (!MayVoid(bill)) return false;
        var approver = user.IsSupervisor ? user
            : await dialogs.SupervisorAsync(owner, "Сторно", $"Сторно на сметка бр. {bill.Number}");
        if (approver is null) return false;
        if (!await dialogs.AskAsync(owner, $"Да се сторнира сметка бр. {bill.Number} ({MoneyText.Format(bill.Total)})?",
                "Сторнирај", true))
            return false;
        if (await _documents.GetVoidOfAsync(bill.Id) is { Status: DocumentStatus.Closed })
        {
            await dialogs.InformAsync(owner, "Сметката е веќе сторнирана.").ConfigureAwait(false);
            return false;
        }
        if (await _documents.GetAsync(bill.Id) is not { } original) return false;

        var ids = services.GetRequiredService<IIdGenerator>();
        var now = _clock.Now;
        var header = new Document
        {
            Id = ids.NewId(), Kind = DocumentKind.Void, BusinessDate = await TodayAsync(), TerminalId = original.TerminalId,
            OwnerUserId = user.Id, TableName = original.TableName, CustomerId = original.CustomerId,
            OriginalDocumentId = original.Id, OpenedAt = now, Version = 1,
        };
        await _documents.InsertAsync(header);
        foreach (var line in original.ActiveLines)
        {
            var copy = new DocumentLine
            {
                Id = ids.NewId(), ProductId = line.ProductId, Code = line.Code, Name = line.Name, Uom = line.Uom,
                UnitPrice = line.UnitPrice, VatGroup = line.VatGroup, VatRate = line.VatRate, MadeInMk = line.MadeInMk,
                Quantity = line.Quantity, DiscountKind = line.DiscountKind, DiscountPercent = line.DiscountPercent,
                DiscountAmount = line.DiscountAmount, Round = 1, AddedByUserId = user.Id, AddedAt = now,
            };
            await _documents.AddLineAsync(header.Id, copy);
            header.AddLine(copy);
        }
        var storno = Document.Rehydrate(header, DocumentStatus.Paying, null, null, null, [],
            original.Payments.Select(p => new Payment(p.Type, p.Amount, p.Amount, Money.Zero)));
        await _documents.MarkPayingAsync(storno, now);
        var mode = original.FiscalMode ?? FiscalMode.NonFiscal;
        if (mode == FiscalMode.Fiscal)
        {
            // Stays on the caller's thread, where a failure is said.
            var printed = await services.GetRequiredService<FiscalPrintQueue>().PrintAsync(storno, isVoid: true);
            if (!printed.Success)
            {
                await _documents.ReopenAsync(storno.Id, _clock.Now);
                await _documents.CancelAsync(storno, _clock.Now);
                await dialogs.InformAsync(owner, "Фискалното сторно не е испечатено: " + printed.ErrorMessage).ConfigureAwait(false);
                return false;
            }
        }
        await _documents.CloseAsync(storno, mode, _clock.Now).ConfigureAwait(false);
        if (services.GetService<IAuditLog>() is { } audit)
            await audit.WriteAsync("BillVoided", "document", original.Id.ToString(), user.Id, approver.Id,
                new { original.Number, Storno = storno.Id, Total = original.Total.Minor }).ConfigureAwait(false);
        return true;
    }
}

/// <summary>Printing an invoice (again) on the A4 printer chosen for invoices.</summary>
public static class InvoicePrinting
{
    /// <summary>The setting that names the invoice printer.</summary>
    public const string PrinterKey = "invoice.printer";

    /// <summary>Whether an invoice can be printed again for the bill: it was closed as an invoice.</summary>
    public static bool MayPrintAgain(ClosedDocumentInfo? bill) => bill is { FiscalMode: FiscalMode.Invoice, Kind: DocumentKind.Receipt };

    /// <summary>
    /// Prints the bill's invoice for its customer under the invoice header in use. True when it
    /// printed; what stands in the way is told.
    /// </summary>
    public static async Task<bool> PrintAsync(IServiceProvider services, ITillDialogs dialogs, object owner, Document document,
        string issuedBy, bool first)
    {
        var settings = services.GetRequiredService<ISettingsStore>();
        string? why = null;
        InvoiceHeader? header = null;
        CustomerInfo? customer = null;
        if (services.GetService<IInvoicePrinter>() is not { } printer) why = "Нема печатач за фактури на овој компјутер.";
        else if ((header = await InvoiceHeader.InUseAsync(settings)) is null) why = "Нема заглавие за фактури.";
        else if (document.CustomerId is not { } customerId
                 || (customer = await services.GetRequiredService<ICustomerStore>().GetAsync(customerId)) is null)
            why = "Сметката нема купувач.";
        else if (document.Number is not { } number) why = "Сметката не е затворена.";
        else
        {
            var sheet = InvoiceSheet.From(document, customer, header, header.Number(number, document.BusinessDate.Year),
                document.BusinessDate, issuedBy);
            // Back on the caller's thread, where a failure is said.
            why = await printer.PrintAsync(sheet, await settings.GetAsync(PrinterKey));
            if (why is null)
            {
                if (!first) dialogs.Toast(owner, $"Фактурата {sheet.Number} е испечатена повторно.");
                return true;
            }
        }
        await dialogs.InformAsync(owner, "Фактурата не е испечатена: " + why).ConfigureAwait(false);
        return false;
    }
}
