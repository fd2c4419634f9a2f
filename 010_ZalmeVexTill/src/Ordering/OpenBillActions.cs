using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Till;

/// <summary>
/// The store's open bills: who serves each, opening another waiter's bill (with that right),
/// handing a bill to another waiter, and merging one bill into another.
/// </summary>
public sealed class OpenBillActions(IServiceProvider services, ITillDialogs dialogs, UserInfo user)
{
    private readonly IDocumentStore _documents = services.GetRequiredService<IDocumentStore>();
    private readonly IClock _clock = services.GetRequiredService<IClock>();
    private readonly Dictionary<long, string> _waiters = new();
    private IReadOnlyList<OpenDocumentInfo> _open = [];

    /// <summary>The waiters' names by id, of the bills loaded.</summary>
    public IReadOnlyDictionary<long, string> Waiters => _waiters;

    /// <summary>The open bills, oldest first, with their waiters' names.</summary>
    public async Task<IReadOnlyList<OpenDocumentInfo>> LoadAsync()
    {
        _open = (await _documents.GetOpenAsync().ConfigureAwait(false)).OrderBy(b => b.OpenedAt).ToList();
        var users = services.GetRequiredService<IMasterDataStore>();
        foreach (var id in _open.Select(b => b.OwnerUserId).Distinct().Where(id => !_waiters.ContainsKey(id)))
            _waiters[id] = (await users.GetUserAsync(id).ConfigureAwait(false))?.DisplayName ?? id.ToString();
        return _open;
    }

    /// <summary>The table (and the tables merged into it), or "Брза продажба".</summary>
    public static string Describe(OpenDocumentInfo bill) => ClosedBillVoiding.TableName(bill.TableName)
        + (string.IsNullOrWhiteSpace(bill.MergedTables) ? string.Empty : $" (+ {bill.MergedTables})");

    /// <summary>The waiter's name.</summary>
    public string WaiterOf(OpenDocumentInfo bill) => _waiters.GetValueOrDefault(bill.OwnerUserId) ?? bill.OwnerUserId.ToString();

    /// <summary>The bill's amount, as text.</summary>
    public string AmountOf(OpenDocumentInfo bill) => MoneyText.Format(bill.Total);

    /// <summary>Whether the bill is the user's own.</summary>
    public bool IsMine(OpenDocumentInfo bill) => bill.OwnerUserId == user.Id;

    /// <summary>Whether the user may open the bill: their own, a supervisor, or someone allowed to take it over.</summary>
    public async Task<bool> MayOpenAsync(object owner, OpenDocumentInfo bill) =>
        IsMine(bill) || user.IsSupervisor
        || await dialogs.PinAsync(owner, Describe(bill), $"Сметката е на {WaiterOf(bill)}.", PinRule.TakeOver, bill.OwnerUserId)
            .ConfigureAwait(false) is not null;

    /// <summary>Hands the bill (the whole table) to the waiter whose PIN is typed. True when it moved.</summary>
    public async Task<bool> TransferAsync(object owner, OpenDocumentInfo bill)
    {
        if (!IsMine(bill) && !user.IsSupervisor
            && await dialogs.SupervisorAsync(owner, "Пренеси сметка") is null)
            return false;
        var waiter = await dialogs.PinAsync(owner, "Пренеси сметка", $"{Describe(bill)}: ПИН на келнерот што ја презема",
            PinRule.User).ConfigureAwait(false);
        if (waiter is null || waiter.Id == bill.OwnerUserId) return false;
        if (bill.TableId is { } table)
            await services.GetRequiredService<SalesService>().TransferTableAsync(table, waiter.Id, user.Id).ConfigureAwait(false);
        else
            await _documents.ChangeOwnerAsync(bill.Id, waiter.Id, _clock.Now).ConfigureAwait(false);
        _waiters[waiter.Id] = waiter.DisplayName;
        return true;
    }

    /// <summary>The bills the source may be merged into.</summary>
    public IReadOnlyList<OpenDocumentInfo> MergeTargets(OpenDocumentInfo source) =>
        _open.Where(b => b.Id != source.Id && b.Kind == source.Kind).ToList();

    /// <summary>The picker's caption.</summary>
    public static string MergeCaption(OpenDocumentInfo source) => $"Спои „{Describe(source)}“ во:";

    /// <summary>Moves every line of the source into the target and closes the source. True when merged.</summary>
    public async Task<bool> MergeAsync(object owner, OpenDocumentInfo source, OpenDocumentInfo target)
    {
        if ((!IsMine(source) || !IsMine(target)) && !user.IsSupervisor
            && await dialogs.SupervisorAsync(owner, "Спои сметки") is null)
            return false;
        if (!await dialogs.AskAsync(owner, $"„{Describe(source)}“ ({AmountOf(source)}) да се спои во „{Describe(target)}“?", "Спои")
                .ConfigureAwait(false))
            return false;
        if (await _documents.GetAsync(source.Id).ConfigureAwait(false) is not { } bill) return false;
        var ids = services.GetRequiredService<IIdGenerator>();
        var moved = bill.Lines.Select(l => new Core.Domain.Documents.DocumentLine
        {
            Id = ids.NewId(), ProductId = l.ProductId, Code = l.Code, Name = l.Name, Uom = l.Uom, UnitPrice = l.UnitPrice,
            VatGroup = l.VatGroup, VatRate = l.VatRate, MadeInMk = l.MadeInMk, Quantity = l.Quantity,
            DiscountKind = l.DiscountKind, DiscountPercent = l.DiscountPercent, DiscountAmount = l.DiscountAmount,
            Round = l.Round, Status = l.Status, MovedFromLineId = l.Id, MergedFromDocumentId = bill.Id,
            MergedFromTable = bill.TableName, GuestNo = l.GuestNo, PriceRule = l.PriceRule, Comment = l.Comment,
            ParentLineId = l.ParentLineId, AddedByUserId = l.AddedByUserId, AddedAt = l.AddedAt,
        }).ToList();
        await _documents.MergeAsync(source.Id, target.Id, moved, _clock.Now).ConfigureAwait(false);
        if (services.GetService<IAuditLog>() is { } audit)
            await audit.WriteAsync("BillsMerged", "document", target.Id.ToString(), user.Id, null,
                new { From = source.TableName, To = target.TableName, Lines = moved.Count }).ConfigureAwait(false);
        return true;
    }
}
