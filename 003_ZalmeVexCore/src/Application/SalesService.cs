using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Licensing;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Core.Application;

/// <summary>
/// The bill's work that the till's screens and the phones share: opening a bill for a table or a
/// quick sale, ringing products up, changing unsent lines, sending a round to the kitchen,
/// cancelling, and handing a table to another waiter. Every change goes to the document store
/// and is mirrored on the <see cref="Document"/> the caller holds. A refusal is an
/// <see cref="InvalidOperationException"/> whose message is shown as it is.
/// </summary>
public sealed class SalesService
{
    private readonly IDocumentStore _documents;
    private readonly IClock _clock;
    private readonly IIdGenerator _ids;
    private readonly TradingDay _day;
    private readonly Guid _terminalId;
    private readonly IAuditLog? _audit;
    private readonly IProductGate? _gate;
    private readonly HappyHour? _happyHour;

    /// <summary>
    /// The gate refuses products that may not sell (sold out, licence); the happy hour prices a
    /// product while one of its rules is on. Both are optional.
    /// </summary>
    public SalesService(IDocumentStore documents, IClock clock, IIdGenerator ids, BusinessDay businessDay,
        Guid terminalId, IAuditLog? audit = null, IProductGate? gate = null, HappyHour? happyHour = null)
    {
        _documents = documents;
        _clock = clock;
        _ids = ids;
        _day = new TradingDay(businessDay, documents, clock);
        _terminalId = terminalId;
        _audit = audit;
        _gate = gate;
        _happyHour = happyHour;
    }

    /// <summary>The stored bill, read fresh; a bill that is gone is refused.</summary>
    public async Task<Document> GetRequiredAsync(Guid documentId, CancellationToken cancellationToken = default) =>
        await _documents.GetAsync(documentId, cancellationToken).ConfigureAwait(false)
        ?? throw new InvalidOperationException("Сметката повеќе не постои.");

    /// <summary>
    /// The open bill of the table, whoever serves it, or a new one for the user. Without a table
    /// a new bill of the given kind is always opened.
    /// </summary>
    public async Task<Document> OpenBillAsync(long userId, Guid? tableId, string? tableName,
        DocumentKind kind = DocumentKind.Receipt, CancellationToken cancellationToken = default)
    {
        if (tableId is { } table
            && await _documents.GetOpenForTableAsync(table, cancellationToken).ConfigureAwait(false) is { } open)
            return await GetRequiredAsync(open.Id, cancellationToken).ConfigureAwait(false);

        var document = new Document
        {
            Id = _ids.NewId(),
            Kind = kind,
            BusinessDate = await _day.TodayAsync(cancellationToken).ConfigureAwait(false),
            TerminalId = _terminalId,
            OwnerUserId = userId,
            TableId = tableId,
            TableName = tableName ?? string.Empty,
            OpenedAt = _clock.Now,
            Version = 1,
        };
        await _documents.InsertAsync(document, cancellationToken).ConfigureAwait(false);
        return document;
    }

    /// <summary>A new bill with no table: the quick sale.</summary>
    public Task<Document> OpenQuickBillAsync(long userId, CancellationToken cancellationToken = default) =>
        OpenBillAsync(userId, null, null, DocumentKind.Receipt, cancellationToken);

    /// <summary>The stock-take still open, if one is.</summary>
    public async Task<Document?> FindOpenStockTakeAsync(CancellationToken cancellationToken = default)
    {
        var open = (await _documents.GetOpenAsync(null, cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(d => d.Kind == DocumentKind.StockTake);
        return open is null ? null : await _documents.GetAsync(open.Id, cancellationToken).ConfigureAwait(false);
    }

    public async Task SetGuestsAsync(Document bill, int guests, CancellationToken cancellationToken = default)
    {
        MustBeOpen(bill);
        await _documents.SetGuestsAsync(bill.Id, guests, _clock.Now, cancellationToken).ConfigureAwait(false);
        bill.Guests = Math.Max(0, guests);
    }

    /// <summary>
    /// Hands every open bill of the table to the new waiter; the approver is the one whose PIN
    /// allowed it.
    /// </summary>
    public async Task TransferTableAsync(Guid tableId, long newOwnerUserId, long approverUserId,
        CancellationToken cancellationToken = default)
    {
        var now = _clock.Now;
        var bills = (await _documents.GetOpenAsync(null, cancellationToken).ConfigureAwait(false))
            .Where(d => d.TableId == tableId && d.OwnerUserId != newOwnerUserId).ToList();
        foreach (var bill in bills)
        {
            await _documents.ChangeOwnerAsync(bill.Id, newOwnerUserId, now, cancellationToken).ConfigureAwait(false);
            await AuditAsync("TableTransferred", bill.Id, newOwnerUserId, approverUserId,
                new { From = bill.OwnerUserId, Table = bill.TableName }, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Rings a product up. The same product already waiting unsent for the same guest, with no
    /// comment or discount, just grows; otherwise a new line is added.
    /// </summary>
    public async Task<DocumentLine> AddProductAsync(Document bill, ProductInfo product, Quantity quantity, long userId,
        int? seat = null, CancellationToken cancellationToken = default)
    {
        MayAdd(bill, product, quantity);
        var rule = _happyHour?.For(product);
        var price = _happyHour?.PriceNow(product) ?? product.Price;
        var same = bill.CurrentRound.FirstOrDefault(l => l.ProductId == product.Id && l.GuestNo == seat
            && l.UnitPrice == price && l.PriceRule == rule?.Name && string.IsNullOrEmpty(l.Comment)
            && l.DiscountKind == DiscountKind.None && l.ParentLineId is null);
        if (same is not null)
        {
            same.Quantity += quantity;
            await _documents.UpdateLineAsync(bill.Id, same, cancellationToken).ConfigureAwait(false);
            return same;
        }
        return await AddLineAsync(bill, NewLine(product, product.Name, price, quantity, userId, seat, rule?.Name, null),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Rings a product up with its modifiers: one line named after the choice, priced at the
    /// choice's total, with the note as its comment.
    /// </summary>
    public async Task<DocumentLine> AddWithModifiersAsync(Document bill, ProductInfo product, ModifierChoice choice,
        Quantity quantity, long userId, int? seat = null, CancellationToken cancellationToken = default)
    {
        MayAdd(bill, product, quantity);
        var rule = _happyHour?.For(product);
        var basePrice = _happyHour?.PriceNow(product) ?? product.Price;
        var line = NewLine(product, NameWith(product.Name, choice), choice.TotalOf(basePrice), quantity, userId, seat,
            rule?.Name, string.IsNullOrWhiteSpace(choice.Note) ? null : choice.Note.Trim());
        return await AddLineAsync(bill, line, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Changes the quantity of an unsent line; zero takes the line off.</summary>
    public async Task SetQuantityAsync(Document bill, Guid lineId, Quantity quantity, CancellationToken cancellationToken = default)
    {
        var line = UnsentLine(bill, lineId);
        if (quantity.IsZero || quantity.IsNegative)
        {
            await _documents.RemoveLineAsync(bill.Id, lineId, cancellationToken).ConfigureAwait(false);
            line.Status = LineStatus.Cancelled;
            return;
        }
        line.Quantity = quantity;
        await _documents.UpdateLineAsync(bill.Id, line, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The kitchen's comment on an unsent line and, when given, the portion ordered (half a
    /// portion is 0.5).
    /// </summary>
    public async Task SetCommentAsync(Document bill, Guid lineId, string? comment, Quantity? portion = null,
        CancellationToken cancellationToken = default)
    {
        var line = UnsentLine(bill, lineId);
        if (portion is { } p && (p.IsZero || p.IsNegative))
            throw new ArgumentException("Порцијата мора да е поголема од нула.", nameof(portion));
        line.Comment = string.IsNullOrWhiteSpace(comment) ? null : comment.Trim();
        if (portion is { } q)
            line.Quantity = q;
        await _documents.UpdateLineAsync(bill.Id, line, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends the unsent lines as the next round and returns its number.
    /// </summary>
    public async Task<int> ConfirmRoundAsync(Document bill, long userId, CancellationToken cancellationToken = default)
    {
        MustBeOpen(bill);
        var unsent = bill.CurrentRound.ToList();
        if (unsent.Count == 0)
            throw new InvalidOperationException("Нема нови ставки за нарачка.");
        var round = bill.Lines.Select(l => l.Round).DefaultIfEmpty(0).Max() + 1;
        await _documents.ConfirmRoundAsync(bill.Id, round, userId, _terminalId, _clock.Now, cancellationToken)
            .ConfigureAwait(false);
        foreach (var line in unsent)
            line.Round = round;
        bill.PreBillPrintedAt = null;
        return round;
    }

    /// <summary>
    /// Takes a line off: an unsent one simply goes, a sent one is cancelled in the name of the
    /// approver, with the reason.
    /// </summary>
    public async Task CancelLineAsync(Document bill, Guid lineId, long approverUserId, string? reason = null,
        CancellationToken cancellationToken = default)
    {
        MustBeOpen(bill);
        var line = bill.ActiveLines.FirstOrDefault(l => l.Id == lineId)
            ?? throw new InvalidOperationException("Ставката не е на сметката.");
        if (line.IsConfirmed)
        {
            await _documents.CancelLineAsync(bill.Id, lineId, approverUserId, _clock.Now, reason, cancellationToken)
                .ConfigureAwait(false);
            await AuditAsync("LineCancelled", bill.Id, line.AddedByUserId, approverUserId,
                new { line.Name, Quantity = line.Quantity.Value, reason }, cancellationToken).ConfigureAwait(false);
        }
        else
            await _documents.RemoveLineAsync(bill.Id, lineId, cancellationToken).ConfigureAwait(false);
        line.Status = LineStatus.Cancelled;
    }

    /// <summary>
    /// Cancels a bill that holds nothing sent: what was sent to the kitchen must be cancelled
    /// line by line first, with an approver.
    /// </summary>
    public async Task CancelAsync(Document bill, long userId, CancellationToken cancellationToken = default)
    {
        MustBeOpen(bill);
        if (bill.ActiveLines.Any(l => l.IsConfirmed))
            throw new InvalidOperationException("Сметката има нарачани ставки. Прво откажете ги.");
        await _documents.CancelAsync(bill, _clock.Now, cancellationToken).ConfigureAwait(false);
        await AuditAsync("BillCancelled", bill.Id, userId, null, new { bill.TableName }, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Closes a write-off or a stock-take (no payment, no fiscal receipt); returns its number.</summary>
    public Task<int> CloseStockDocumentAsync(Document document, CancellationToken cancellationToken = default)
    {
        MustBeOpen(document);
        return _documents.CloseAsync(document, FiscalMode.NonFiscal, _clock.Now, cancellationToken);
    }

    /// <summary>
    /// Cancels a bill whose every line was cancelled. True when it did.
    /// </summary>
    public async Task<bool> CancelIfAllLinesCancelledAsync(Document bill, long userId, CancellationToken cancellationToken = default)
    {
        if (bill.Status != DocumentStatus.Open || bill.Lines.Count == 0 || !bill.IsEmpty)
            return false;
        await _documents.CancelAsync(bill, _clock.Now, cancellationToken).ConfigureAwait(false);
        await AuditAsync("BillCancelled", bill.Id, userId, null, new { bill.TableName, AllLinesCancelled = true },
            cancellationToken).ConfigureAwait(false);
        return true;
    }

    private void MayAdd(Document bill, ProductInfo product, Quantity quantity)
    {
        MustBeOpen(bill);
        if (quantity.IsZero || quantity.IsNegative)
            throw new InvalidOperationException("Количината мора да е поголема од нула.");
        if (_gate?.WhyNot(product.Id) is { } why)
            throw new InvalidOperationException(why);
    }

    private static void MustBeOpen(Document bill)
    {
        if (bill.Status != DocumentStatus.Open)
            throw new InvalidOperationException("Сметката е затворена или се плаќа.");
    }

    private static DocumentLine UnsentLine(Document bill, Guid lineId)
    {
        MustBeOpen(bill);
        var line = bill.ActiveLines.FirstOrDefault(l => l.Id == lineId)
            ?? throw new InvalidOperationException("Ставката не е на сметката.");
        if (line.IsConfirmed)
            throw new InvalidOperationException("Ставката е веќе нарачана. Може само да се откаже.");
        return line;
    }

    private DocumentLine NewLine(ProductInfo product, string name, Money price, Quantity quantity, long userId,
        int? seat, string? priceRule, string? comment) => new()
    {
        Id = _ids.NewId(),
        ProductId = product.Id,
        Code = product.Code,
        Name = name,
        Uom = product.Uom,
        UnitPrice = price,
        VatGroup = product.VatGroup,
        VatRate = product.VatRate,
        MadeInMk = product.MadeInMk,
        Quantity = quantity,
        GuestNo = seat,
        PriceRule = priceRule,
        Comment = comment,
        AddedByUserId = userId,
        AddedAt = _clock.Now,
    };

    /// <summary>"Пица (Фамилијарна, + Сирење)": the variant and the extras after the name.</summary>
    private static string NameWith(string name, ModifierChoice choice)
    {
        var parts = (choice.Variant is { } v ? new[] { v.Name } : Array.Empty<string>())
            .Concat(choice.Extras.Select(e => "+ " + e.Name)).ToList();
        return parts.Count == 0 ? name : $"{name} ({string.Join(", ", parts)})";
    }

    private async Task<DocumentLine> AddLineAsync(Document bill, DocumentLine line, CancellationToken cancellationToken)
    {
        await _documents.AddLineAsync(bill.Id, line, cancellationToken).ConfigureAwait(false);
        bill.AddLine(line);
        return line;
    }

    private Task AuditAsync(string action, Guid documentId, long? userId, long? approverUserId, object data,
        CancellationToken cancellationToken) =>
        _audit?.WriteAsync(action, "document", documentId.ToString(), userId, approverUserId, data, cancellationToken)
        ?? Task.CompletedTask;
}
