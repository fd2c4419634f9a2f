using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;
using ZalmeVex.Printing;

namespace ZalmeVex.Till;

/// <summary>
/// The bill on the sale screens: its lines and totals, ringing up, quantities, discounts,
/// guests, rounds to the kitchen, splitting into parts, the pre-bill, the void and the payment.
/// The screens only show and ask; the work goes through <see cref="SalesService"/>, the
/// document store, the kitchen slips and the fiscal print queue.
/// </summary>
public sealed class OrderController
{
    private readonly SalesService _sales;
    private readonly IServiceProvider _services;
    private readonly UserInfo _user;
    private readonly IDocumentStore _documents;
    private readonly IClock _clock;
    private readonly ITillDialogs? _dialogs;
    private int? _guest;

    public OrderController(SalesService sales, IServiceProvider services, UserInfo user, Document document)
    {
        _sales = sales;
        _services = services;
        _user = user;
        Document = document;
        _documents = services.GetRequiredService<IDocumentStore>();
        _clock = services.GetRequiredService<IClock>();
        _dialogs = services.GetService<ITillDialogs>();
    }

    /// <summary>The bill shown.</summary>
    public Document Document { get; private set; }

    /// <summary>Raised when the bill changed (a line, a guest, a part).</summary>
    public event EventHandler? DocumentChanged;

    /// <summary>
    /// Asks for a product's modifiers (the choice and the quantity); without it products are
    /// rung up plainly.
    /// </summary>
    public Func<ProductInfo, IReadOnlyList<ModifierGroup>, decimal, Task<(ModifierChoice Choice, decimal Quantity)?>>? AskModifiers { get; set; }

    /// <summary>The active lines as the bill panel shows them.</summary>
    public IReadOnlyList<BillLineView> Lines() => Document.ActiveLines.Select(l => new BillLineView(l.Id, l.Name,
        l.Quantity.Value, l.UnitPrice.Amount, l.Total.Amount, !l.IsConfirmed, false,
        l.DiscountKind == DiscountKind.Percent ? l.DiscountPercent.Value : 0m, l.Comment, l.GuestNo)).ToList();

    /// <summary>The bill's total.</summary>
    public decimal Total => Document.Total.Amount;

    /// <summary>What is collected in cash when it differs from the total (rounded to whole denars); else null.</summary>
    public decimal? AmountToPay
    {
        get
        {
            var cash = CashRounding.ToCash(Document.Total, WholeDenars).Amount;
            return cash == Total ? null : cash;
        }
    }

    /// <summary>Whether a round waits to be sent.</summary>
    public bool HasPendingRound => Document.CurrentRound.Any();

    /// <summary>Whether the bill is a void (storno).</summary>
    public bool IsVoid => Document.Kind == DocumentKind.Void;

    /// <summary>Whether this user may work on the bill: its waiter or a supervisor, while it is open.</summary>
    public bool MayServe => Document.Status == DocumentStatus.Open
        && (Document.OwnerUserId == _user.Id || _user.IsSupervisor);

    /// <summary>Whether a pre-bill was printed and the bill changed since.</summary>
    public bool PreBillOutstanding => Document.PreBillCopies > 0 && Document.PreBillPrintedAt is null;

    /// <summary>Why no pre-bill can be printed now; null when it can.</summary>
    public string? WhyNoPreBill => Document.IsEmpty ? "Сметката е празна."
        : HasPendingRound ? "Прво потврдете ја нарачката."
        : _services.GetService<SlipService>() is null ? "Нема печатач за слипови." : null;

    /// <summary>Whether the pre-bill may be printed.</summary>
    public bool CanPrintPreBill => WhyNoPreBill is null;

    private bool WholeDenars => _services.GetService<CashRounding>()?.WholeDenars ?? true;

    private void Changed() => DocumentChanged?.Invoke(this, EventArgs.Empty);

    // ----- lines -----------------------------------------------------------

    /// <summary>Rings a product up for the guest chosen; its modifiers are asked first where it has any.</summary>
    public async Task AddAsync(ProductInfo product, decimal quantity)
    {
        var setup = AskModifiers is null ? null
            : await (_services.GetService<IModifierStore>()?.GetAsync() ?? Task.FromResult(ModifierSetup.None));
        var groups = setup?.For(product.Id, product.GroupId) ?? [];
        if (groups.Count > 0)
        {
            if (await AskModifiers!(product, groups, quantity) is not { } answer) return;
            await _sales.AddWithModifiersAsync(Document, product, answer.Choice, Quantity.FromDecimal(answer.Quantity),
                _user.Id, _guest);
        }
        else
            await _sales.AddProductAsync(Document, product, Quantity.FromDecimal(quantity), _user.Id, _guest);
        Changed();
    }

    /// <summary>Takes an unsent line off.</summary>
    public async Task RemoveAsync(Guid lineId)
    {
        await _sales.CancelLineAsync(Document, lineId, _user.Id);
        Changed();
    }

    /// <summary>Cancels a line already sent, with a supervisor's approval and a reason. True when it went.</summary>
    public async Task<bool> CancelConfirmedLineAsync(object owner, Guid lineId, string name)
    {
        var approver = _user.IsSupervisor ? _user
            : await Dialogs.SupervisorAsync(owner, "Откажување ставка", $"Откажување на „{name}“");
        if (approver is null) return false;
        var reason = await Dialogs.NoteAsync(owner, "Причина", $"Зошто се откажува „{name}“?", string.Empty, 100,
            ["Грешка", "Гостинот се откажа", "Нема", "Расипано"]);
        if (reason is null) return false;
        await _sales.CancelLineAsync(Document, lineId, approver.Id, reason);
        await _sales.CancelIfAllLinesCancelledAsync(Document, _user.Id);
        Changed();
        return true;
    }

    /// <summary>Sets an unsent line's quantity; zero takes it off. True when it changed.</summary>
    public async Task<bool> ChangeQuantityAsync(object owner, BillLineView line, decimal quantity)
    {
        if (quantity == line.Quantity) return false;
        if (!line.IsNew)
        {
            await Dialogs.InformAsync(owner, "Ставката е веќе нарачана. Може само да се откаже.");
            return false;
        }
        await _sales.SetQuantityAsync(Document, line.Id, Quantity.FromDecimal(quantity));
        Changed();
        return true;
    }

    /// <summary>
    /// A percent off one line or (<paramref name="replaceAll"/>, or <see cref="Guid.Empty"/>) every
    /// line. Above the user's limit a supervisor must allow it; zero takes the discount off.
    /// </summary>
    public async Task ApplyDiscountAsync(object owner, Guid lineId, decimal percent, bool replaceAll)
    {
        if (Math.Abs(percent) > _user.DiscountLimit && !_user.IsSupervisor
            && await Dialogs.SupervisorAsync(owner, "Попуст", $"Попуст од {percent:0.##}% бара супервизор.") is null)
            return;
        var lines = Document.ActiveLines.Where(l => replaceAll || lineId == Guid.Empty || l.Id == lineId).ToList();
        foreach (var line in lines)
        {
            line.DiscountKind = percent == 0 ? DiscountKind.None : DiscountKind.Percent;
            line.DiscountPercent = Percent.FromDecimal(percent);
            line.DiscountAmount = Money.Zero;
        }
        await _documents.UpdateLinesAsync(Document.Id, lines, _clock.Now);
        Changed();
    }

    /// <summary>The kitchen's note on a line. True when it changed.</summary>
    public async Task<bool> SetCommentAsync(object owner, BillLineView line)
    {
        var note = await Dialogs.NoteAsync(owner, "Белешка", line.Name, line.Note ?? string.Empty, 100,
            ["без лук", "без сол", "лути", "добро печено", "малку", "посебно"]);
        if (note is null) return false;
        await _sales.SetCommentAsync(Document, line.Id, note);
        Changed();
        return true;
    }

    // ----- guests ------------------------------------------------------------

    /// <summary>One more guest at the table, chosen for the next lines.</summary>
    public async Task AddGuestAsync()
    {
        await _sales.SetGuestsAsync(Document, Document.Guests + 1);
        _guest = Document.Guests;
        Changed();
    }

    /// <summary>The guest the next lines go to; null for the table as a whole.</summary>
    public int? Guest => _guest;

    /// <summary>The guest the next lines go to; choosing the same one again lets go of it.</summary>
    public Task ChooseGuestAsync(object owner, int? guest)
    {
        _guest = _guest == guest ? null : guest;
        Changed();
        return Task.CompletedTask;
    }

    /// <summary>Gives the line to the chosen guest (or back to the table).</summary>
    public async Task AssignGuestAsync(object owner, Guid lineId)
    {
        if (Document.ActiveLines.FirstOrDefault(l => l.Id == lineId) is not { } line) return;
        line.GuestNo = line.GuestNo == _guest ? null : _guest;
        await _documents.UpdateLineAsync(Document.Id, line);
        Changed();
    }

    /// <summary>The customer of the bill (for an invoice); the customer's name, or null.</summary>
    public async Task<string?> ChooseCustomerAsync(object owner)
    {
        if (await Dialogs.CustomerAsync(owner, _user) is not { } pick)
            return await CustomerNameAsync();
        await _documents.SetCustomerAsync(Document.Id, pick.Customer?.Id, _clock.Now);
        Document.CustomerId = pick.Customer?.Id;
        return pick.Customer?.Name;
    }

    private async Task<string?> CustomerNameAsync() =>
        Document.CustomerId is { } id && _services.GetService<ICustomerStore>() is { } customers
            ? (await customers.GetAsync(id))?.Name
            : null;

    // ----- rounds ------------------------------------------------------------

    /// <summary>Sends the unsent lines to the kitchen; the slip's fate is the answer (the round stands either way).</summary>
    public async Task<SlipPrintResult> ConfirmRoundAsync()
    {
        var round = await _sales.ConfirmRoundAsync(Document, _user.Id);
        Changed();
        return _services.GetService<KitchenSlips>() is { } slips
            ? await slips.PrintAsync(Document, round, _user.DisplayName)
            : SlipPrintResult.Ok;
    }

    /// <summary>Orders chosen lines of earlier rounds again, as unsent lines. True when any were added.</summary>
    public async Task<bool> RepeatLastRoundAsync(object owner)
    {
        var soldOut = _services.GetService<SoldOut>();
        var rounds = Document.ActiveLines.Where(l => l.IsConfirmed).GroupBy(l => l.Round).OrderByDescending(g => g.Key)
            .Select((g, i) => new RepeatRound(g.Key, g.Min(l => l.AddedAt), g.Select(l => new RepeatLine(l.Id, l.Name,
                l.Quantity, l.UnitPrice, soldOut?.IsOff(l.ProductId) != true, l.MergedFromDocumentId is not null, i == 0))
                .ToList()))
            .ToList();
        if (rounds.Count == 0)
        {
            await Dialogs.InformAsync(owner, "Нема претходна тура.");
            return false;
        }
        var chosen = await Dialogs.AnotherRoundAsync(owner, Document.TableName, rounds);
        if (chosen is not { Count: > 0 }) return false;
        var products = _services.GetRequiredService<IMasterDataStore>();
        foreach (var line in Document.ActiveLines.Where(l => chosen.Contains(l.Id)).ToList())
        {
            if (await products.GetProductAsync(line.ProductId) is not { } product) continue;
            var added = await _sales.AddProductAsync(Document, product, line.Quantity, _user.Id, line.GuestNo);
            if (line.Comment is not null) await _sales.SetCommentAsync(Document, added.Id, line.Comment);
        }
        Changed();
        return true;
    }

    /// <summary>Offers to print again the kitchen slips of this bill that did not print.</summary>
    public async Task OfferFailedSlipsAsync(object owner)
    {
        if (_services.GetService<KitchenSlips>() is not { } slips) return;
        var failed = await slips.FailedAsync(Document.Id);
        if (failed.Count == 0) return;
        if (!await Dialogs.AskAsync(owner, $"{failed.Count} слип(а) за кујната не се испечатија. Да се испечатат повторно?",
                "Печати"))
            return;
        foreach (var failure in failed)
        {
            var printed = await slips.ReprintAsync(Document, failure, _user.DisplayName);
            if (!printed.Success)
            {
                await Dialogs.InformAsync(owner, "Слипот пак не е испечатен: " + printed.Message);
                return;
            }
        }
    }

    /// <summary>What the waiter does with an unsent round on leaving a table.</summary>
    public async Task<UnsentChoice> AskAboutUnsentAsync(object owner)
    {
        if (Document.TableId is null || !HasPendingRound) return UnsentChoice.Leave;
        var choice = await Dialogs.ChooseAsync(owner, "Има непотврдени ставки.",
        [
            new DialogChoice("Потврди нарачка", "send", Emphasis.Normal, true),
            new DialogChoice("Избриши ги непотврдените", "drop", Emphasis.Normal, true),
            new DialogChoice("Назад", "back", Emphasis.Normal, true),
        ]);
        switch (choice)
        {
            case "send":
                return UnsentChoice.PayOnlyConfirmed;
            case "drop":
                foreach (var line in Document.CurrentRound.ToList())
                    await _sales.CancelLineAsync(Document, line.Id, _user.Id);
                Changed();
                return UnsentChoice.Leave;
            default:
                return UnsentChoice.Dismissed;
        }
    }

    // ----- pre-bill, parts, void -------------------------------------------------

    /// <summary>Prints the pre-bill (the table's bill before paying). True when it printed.</summary>
    public async Task<bool> PrintPreBillAsync(object owner)
    {
        if (WhyNoPreBill is { } why)
        {
            await Dialogs.InformAsync(owner, why);
            return false;
        }
        var copy = Document.PreBillCopies + 1;
        var printed = await _services.GetRequiredService<SlipService>()
            .PrintPreBillAsync(Document, _user.DisplayName, copy, _clock.Now);
        if (!printed.Success)
        {
            await Dialogs.InformAsync(owner, "Сметката за маса не е испечатена: " + printed.Message);
            return false;
        }
        await _documents.RecordPreBillAsync(Document.Id, copy, _clock.Now);
        Document.PreBillCopies = copy;
        Document.PreBillPrintedAt = _clock.Now;
        return true;
    }

    /// <summary>The open bills of the same table, as tabs; none for a bill without a table.</summary>
    public async Task<IReadOnlyList<BillTab>> PartsAsync()
    {
        if (Document.TableId is not { } table) return [];
        var open = (await _documents.GetOpenAsync()).Where(d => d.TableId == table).ToList();
        if (open.Count < 2) return [];
        return open.Select((info, i) => new BillTab(info.Id, $"Дел {i + 1}",
            (info.Id == Document.Id ? Document.Total : info.Total).Amount, info.Id == Document.Id)).ToList();
    }

    /// <summary>Shows another part of the table's bill. True when it changed.</summary>
    public async Task<bool> ShowPartAsync(Guid documentId)
    {
        if (documentId == Document.Id) return false;
        Document = await _sales.GetRequiredAsync(documentId);
        Changed();
        return true;
    }

    /// <summary>After a part was paid, shows the next open part of the table. True when there is one.</summary>
    public async Task<bool> NextPartAsync()
    {
        if (Document.TableId is not { } table) return false;
        var next = (await _documents.GetOpenAsync()).FirstOrDefault(d => d.TableId == table && d.Id != Document.Id);
        return next is not null && await ShowPartAsync(next.Id);
    }

    /// <summary>
    /// Moves the chosen quantities to a new bill of the same table, or (with several guests, by
    /// guests) each guest's share to a bill of its own; the first new part, or null.
    /// </summary>
    public async Task<Document?> SplitAsync(object owner)
    {
        if (Document.IsEmpty) { await Dialogs.InformAsync(owner, "Сметката е празна."); return null; }
        if (HasPendingRound) { await Dialogs.InformAsync(owner, "Прво потврдете ја нарачката."); return null; }
        var how = Document.Guests < 2 ? "lines" : await Dialogs.ChooseAsync(owner, "Раздели ја сметката",
        [
            new DialogChoice("По ставки", "lines", Emphasis.Normal, true),
            new DialogChoice("По гости", "guests", Emphasis.Normal, true),
        ]);
        IReadOnlyList<IReadOnlyDictionary<Guid, decimal>>? shares = how switch
        {
            "lines" => await Dialogs.SplitLinesAsync(owner, Document) is { } lines ? [lines] : null,
            "guests" => await Dialogs.SplitGuestsAsync(owner, Document),
            _ => null,
        };
        Document? first = null, last = null;
        foreach (var share in shares ?? [])
            if (share.Values.Any(q => q > 0) && await MoveToPartAsync(share) is { } part)
                (first, last) = (first ?? part, part);
        if (first is null) return null;
        // A bill whose every line went to the parts goes, and the last part is shown instead.
        if (Document.IsEmpty)
        {
            var emptied = Document;
            Document = await _sales.GetRequiredAsync(last!.Id);
            await DropIfEmptyAsync(emptied);
        }
        Changed();
        return first;
    }

    /// <summary>Moves the quantities to a new bill of the same table.</summary>
    private async Task<Document?> MoveToPartAsync(IReadOnlyDictionary<Guid, decimal> portions)
    {
        var now = _clock.Now;
        var part = new Document
        {
            Id = _services.GetRequiredService<IIdGenerator>().NewId(), Kind = Document.Kind, BusinessDate = Document.BusinessDate,
            TerminalId = Document.TerminalId, OwnerUserId = Document.OwnerUserId, TableId = Document.TableId,
            TableName = Document.TableName, CustomerId = Document.CustomerId, SplitFromDocumentId = Document.Id,
            OpenedAt = now, Version = 1,
        };
        var moved = new List<DocumentLine>();
        var reduced = new List<DocumentLine>();
        var whole = new List<Guid>();
        foreach (var line in Document.ActiveLines)
        {
            if (!portions.TryGetValue(line.Id, out var take) || take <= 0) continue;
            var quantity = Quantity.FromDecimal(Math.Min(take, line.Quantity.Value));
            moved.Add(CopyOf(line, quantity, _services.GetRequiredService<IIdGenerator>().NewId()));
            if (quantity >= line.Quantity) whole.Add(line.Id);
            else
            {
                line.Quantity -= quantity;
                reduced.Add(line);
            }
        }
        if (moved.Count == 0) return null;
        await _documents.MoveLinesAsync(Document.Id, part.Id, moved, whole, now, reduced, newTarget: part);
        Document = await _sales.GetRequiredAsync(Document.Id);
        return part;
    }

    private static DocumentLine CopyOf(DocumentLine line, Quantity quantity, Guid id) => new()
    {
        Id = id, ProductId = line.ProductId, Code = line.Code, Name = line.Name, Uom = line.Uom, UnitPrice = line.UnitPrice,
        VatGroup = line.VatGroup, VatRate = line.VatRate, MadeInMk = line.MadeInMk, Quantity = quantity,
        DiscountKind = line.DiscountKind, DiscountPercent = line.DiscountPercent, DiscountAmount = line.DiscountAmount,
        Round = line.Round, MovedFromLineId = line.Id, GuestNo = line.GuestNo, PriceRule = line.PriceRule,
        Comment = line.Comment, AddedByUserId = line.AddedByUserId, AddedAt = line.AddedAt,
    };

    /// <summary>
    /// Turns an empty quick sale into a void (storno) and back: a void is rung up like a sale and
    /// paid out.
    /// </summary>
    public async Task ToggleVoidAsync(object owner)
    {
        if (!Document.IsEmpty)
        {
            await Dialogs.InformAsync(owner, IsVoid ? "Испразнете го сторното за да се врати на сметка."
                : "Сторно се отвора на празна сметка. Испразнете ја сметката.");
            return;
        }
        if (!IsVoid && !_user.IsSupervisor && await Dialogs.SupervisorAsync(owner, "Сторно сметка") is null) return;
        var kind = IsVoid ? DocumentKind.Receipt : DocumentKind.Void;
        var old = Document;
        Document = await _sales.OpenBillAsync(_user.Id, null, null, kind);
        await DropIfEmptyAsync(old);
        Changed();
    }

    /// <summary>A line of the state of the bill for the top bar: whose table it is when it is not the user's.</summary>
    public Task<string?> NoticeAsync() => Task.FromResult<string?>(
        Document.Status != DocumentStatus.Open ? "Сметката е затворена или се плаќа."
        : Document.OwnerUserId != _user.Id && !_user.IsSupervisor ? "Масата ја служи друг келнер — само преглед."
        : null);

    // ----- paying and leaving ------------------------------------------------

    /// <summary>
    /// Pays the bill: asks how, sends an unsent round first, prints the fiscal receipt where
    /// asked and closes the bill. True once it is paid.
    /// </summary>
    public async Task<bool> PayAsync(object owner)
    {
        if (Document.IsEmpty) { await Dialogs.InformAsync(owner, "Сметката е празна."); return false; }
        var customer = Document.CustomerId is not null;
        var answer = await Dialogs.PaymentAsync(owner, new PaymentRequest(Total,
            IsVoid ? "Сторно" : Document.TableName, customer, null, WholeDenars)
        {
            ChooseCustomer = async () => await ChooseCustomerAsync(owner) is not null,
        });
        if (answer is null) return false;
        if (HasPendingRound)
        {
            var slip = await ConfirmRoundAsync();
            if (!slip.Success) Dialogs.Toast(owner, "Слипот за кујната не е испечатен: " + slip.Message);
        }
        var paying = Document.Rehydrate(Document, DocumentStatus.Paying, null, null, null, [], answer.Payments);
        await _documents.MarkPayingAsync(paying, _clock.Now);
        var invoice = answer.Payments.Any(p => p.Type == PaymentType.Invoice);
        var mode = invoice ? FiscalMode.Invoice : answer.Fiscal ? FiscalMode.Fiscal : FiscalMode.NonFiscal;
        int? slipNumber = null;
        if (mode == FiscalMode.Fiscal)
        {
            var printed = await _services.GetRequiredService<FiscalPrintQueue>().PrintAsync(paying, IsVoid);
            if (!printed.Success)
            {
                await _documents.ReopenAsync(Document.Id, _clock.Now);
                await Dialogs.InformAsync(owner, "Фискалната сметка не е испечатена: " + printed.ErrorMessage);
                return false;
            }
            slipNumber = printed.SlipNumber;
        }
        var number = await _documents.CloseAsync(paying, mode, _clock.Now);
        Document = await _sales.GetRequiredAsync(Document.Id);
        if (mode == FiscalMode.Invoice)
            await InvoicePrinting.PrintAsync(_services, Dialogs, owner, Document, _user.DisplayName, true);
        if (mode == FiscalMode.NonFiscal && await _services.GetRequiredService<SlipService>()
                .PrintBillAsync(Document, number, _user.DisplayName, _clock.Now) is { Success: false } bill)
            Dialogs.Toast(owner, "Сметката не е испечатена: " + bill.Message);
        _services.GetService<IGuestDisplay>()?.Paid(GuestBill.Of(Document), string.Join(" + ",
            answer.Payments.Select(p => ClosedBillDetails.PaymentText(p.Type).ToLowerInvariant())), slipNumber ?? number);
        Changed();
        return true;
    }

    /// <summary>Leaves the bill: an empty bill that holds nothing is dropped.</summary>
    public async Task LeaveAsync(object? owner = null)
    {
        await DropIfEmptyAsync(Document);
        _services.GetService<IGuestDisplay>()?.ShowBill(null!);
    }

    private async Task DropIfEmptyAsync(Document document)
    {
        if (document.Status != DocumentStatus.Open || !document.IsEmpty) return;
        if (document.Lines.Count == 0) await _documents.DeleteEmptyAsync(document.Id);
        else await _sales.CancelIfAllLinesCancelledAsync(document, _user.Id);
    }

    private ITillDialogs Dialogs => _dialogs ?? throw new InvalidOperationException("Нема дијалози.");
}
