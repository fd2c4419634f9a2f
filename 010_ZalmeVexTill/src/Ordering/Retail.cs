using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Till;

/// <summary>
/// The shop's parked receipts: bills without a table that wait open until they are paid, each
/// one a tab on the till or a tile on the receipts floor.
/// </summary>
public sealed class ParkedReceipts(SalesService sales, IDocumentStore documents)
{
    /// <summary>A new parked receipt for the user.</summary>
    public Task<Document> OpenAsync(long userId) => sales.OpenQuickBillAsync(userId);

    /// <summary>The open receipts without a table (the user's, or everyone's), oldest first.</summary>
    public async Task<IReadOnlyList<OpenDocumentInfo>> ListAsync(long? userId) =>
        (await documents.GetOpenAsync(userId).ConfigureAwait(false))
        .Where(d => d.TableId is null && d.Kind is DocumentKind.Receipt or DocumentKind.Void)
        .OrderBy(d => d.OpenedAt).ToList();

    /// <summary>The receipts in full.</summary>
    public async Task<List<Document>> LoadAsync(long? userId)
    {
        var list = new List<Document>();
        foreach (var info in await ListAsync(userId).ConfigureAwait(false))
            if (await documents.GetAsync(info.Id).ConfigureAwait(false) is { } document) list.Add(document);
        return list;
    }

    /// <summary>Drops a receipt: an empty one goes, one with lines is cancelled.</summary>
    public async Task DiscardAsync(Document document, long userId)
    {
        if (document.Status != DocumentStatus.Open) return;
        if (document.Lines.Count == 0) await documents.DeleteEmptyAsync(document.Id).ConfigureAwait(false);
        else await sales.CancelAsync(document, userId).ConfigureAwait(false);
    }
}

/// <summary>
/// The shop till's tabs: the parked receipts of the user (every one for a supervisor) and a
/// fresh, blank tab that becomes a bill with its first line.
/// </summary>
public sealed class RetailCounter(ParkedReceipts parked, SalesService sales, long userId, bool supervisor)
{
    private List<Document> _receipts = [];

    /// <summary>The parked receipts, as tabs.</summary>
    public IReadOnlyList<Document> Receipts => _receipts;

    /// <summary>The bill shown; null on the fresh tab.</summary>
    public Document? Current { get; private set; }

    /// <summary>Whether the fresh tab is shown.</summary>
    public bool IsFresh => Current is null;

    /// <summary>Whether the fresh tab is in the strip (it is while it is shown or no receipt is parked).</summary>
    public bool HasFreshTab => IsFresh || _receipts.Count == 0;

    /// <summary>A tab's title: "Сметка 2", or "Сторно 2" for a void.</summary>
    public static string Title(DocumentKind kind, int index) => (kind == DocumentKind.Void ? "Сторно " : "Сметка ") + (index + 1);

    private long? Owner => supervisor ? null : userId;

    /// <summary>Loads the parked receipts and shows the newest.</summary>
    public async Task StartAsync()
    {
        _receipts = await parked.LoadAsync(Owner).ConfigureAwait(false);
        Current = _receipts.LastOrDefault();
    }

    /// <summary>The bill shown, opened from the fresh tab when needed.</summary>
    public async Task<Document> EnsureAsync()
    {
        if (Current is not null) return Current;
        Current = await parked.OpenAsync(userId).ConfigureAwait(false);
        _receipts.Add(Current);
        return Current;
    }

    /// <summary>Rings a product up on the bill shown.</summary>
    public async Task<DocumentLine> AddAsync(ProductInfo product, Quantity quantity) =>
        await sales.AddProductAsync(await EnsureAsync().ConfigureAwait(false), product, quantity, userId).ConfigureAwait(false);

    /// <summary>Parks the bill shown and goes to the fresh tab.</summary>
    public Task NewAsync()
    {
        ToFresh();
        return Task.CompletedTask;
    }

    /// <summary>Goes to the fresh tab.</summary>
    public void ToFresh() => Current = null;

    /// <summary>Shows a parked receipt, read fresh.</summary>
    public async Task SwitchToAsync(Guid documentId)
    {
        var document = await sales.GetRequiredAsync(documentId).ConfigureAwait(false);
        var index = _receipts.FindIndex(d => d.Id == documentId);
        if (index >= 0) _receipts[index] = document;
        else _receipts.Add(document);
        Current = document;
    }

    /// <summary>The next (1) or previous (-1) tab, the fresh one last. True when it moved.</summary>
    public async Task<bool> StepAsync(int direction)
    {
        var tabs = _receipts.Select(d => (Guid?)d.Id).Append(null).ToList();
        var at = tabs.IndexOf(Current?.Id);
        var next = at + Math.Sign(direction);
        if (next < 0 || next >= tabs.Count || next == at) return false;
        if (tabs[next] is { } id) await SwitchToAsync(id).ConfigureAwait(false);
        else ToFresh();
        return true;
    }

    /// <summary>Drops the bill shown and shows the one before it, or the fresh tab.</summary>
    public async Task DiscardAsync()
    {
        if (Current is not { } document) return;
        await parked.DiscardAsync(document, userId).ConfigureAwait(false);
        var index = _receipts.FindIndex(d => d.Id == document.Id);
        _receipts.RemoveAll(d => d.Id == document.Id);
        Current = index > 0 ? _receipts[index - 1] : null;
    }

    /// <summary>The bill shown became another document (a void and back): the tab follows it.</summary>
    public async Task FollowAsync(Document document)
    {
        _receipts = await parked.LoadAsync(Owner).ConfigureAwait(false);
        if (_receipts.All(d => d.Id != document.Id)) _receipts.Add(document);
        Current = _receipts.First(d => d.Id == document.Id);
    }

    /// <summary>The bill shown was paid: it leaves the strip and the fresh tab is shown.</summary>
    public async Task AfterPaidAsync()
    {
        _receipts = await parked.LoadAsync(Owner).ConfigureAwait(false);
        Current = null;
    }

    /// <summary>Back on a bill (after a sale screen or the administration), if it is still open; else the fresh tab.</summary>
    public async Task ReturnAsync(Guid? documentId)
    {
        _receipts = await parked.LoadAsync(Owner).ConfigureAwait(false);
        Current = _receipts.FirstOrDefault(d => d.Id == documentId);
    }
}

/// <summary>The receipts floor of a shop: the parked receipts as tiles, a new one, resuming and discarding.</summary>
public sealed class ReceiptsFloor(IServiceProvider services, ITillDialogs dialogs, UserInfo user)
{
    private readonly ParkedReceipts _parked = services.GetRequiredService<ParkedReceipts>();
    private IReadOnlyList<OpenDocumentInfo> _receipts = [];

    /// <summary>The line under the tiles.</summary>
    public string Hint => _receipts.Count == 0 ? "Нема отворени сметки. „Нова сметка“ започнува продажба."
        : $"{_receipts.Count} отворени сметки. Допрете сметка за да продолжите.";

    /// <summary>Every parked receipt.</summary>
    public async Task<IReadOnlyList<OpenDocumentInfo>> LoadAsync() => _receipts = await _parked.ListAsync(null).ConfigureAwait(false);

    /// <summary>A tile's number and status line: its place and its amount.</summary>
    public static (string Number, string Status) TileOf(OpenDocumentInfo receipt, int index) =>
        ((index + 1).ToString(), MoneyText.Format(receipt.Total));

    /// <summary>Whether the user opened the receipt.</summary>
    public bool IsMine(OpenDocumentInfo receipt) => receipt.OwnerUserId == user.Id;

    /// <summary>A new receipt for the user.</summary>
    public async Task<Document?> NewAsync(object owner) => await _parked.OpenAsync(user.Id).ConfigureAwait(false);

    /// <summary>A parked receipt, read fresh.</summary>
    public Task<Document> ResumeAsync(Guid documentId) => services.GetRequiredService<SalesService>().GetRequiredAsync(documentId);

    /// <summary>Drops a receipt the user chooses (their own; any for a supervisor). True when one went.</summary>
    public async Task<bool> DiscardAsync(object owner)
    {
        var mine = _receipts.Select((r, i) => (Receipt: r, Index: i)).Where(r => user.IsSupervisor || IsMine(r.Receipt)).ToList();
        if (mine.Count == 0)
        {
            await dialogs.InformAsync(owner, "Нема ваши отворени сметки.").ConfigureAwait(false);
            return false;
        }
        var key = await dialogs.ChooseAsync(owner, "Која сметка да се откаже?", mine.Select(r =>
            new DialogChoice($"{r.Index + 1} — {MoneyText.Format(r.Receipt.Total)}", r.Receipt.Id.ToString(), Emphasis.Normal, true))
            .ToList());
        if (key is null || !Guid.TryParse(key, out var id)) return false;
        if (await services.GetRequiredService<IDocumentStore>().GetAsync(id) is not { } document) return false;
        if (!document.IsEmpty && !await dialogs.AskAsync(owner, "Сметката има ставки. Да се откаже?", "Откажи", true).ConfigureAwait(false))
            return false;
        await _parked.DiscardAsync(document, user.Id).ConfigureAwait(false);
        return true;
    }
}

/// <summary>
/// Payments a stop left half-way (a bill still "paying"): at start-up each is closed when its
/// fiscal receipt printed, opened again when none printed, and left waiting for a check when the
/// device cannot tell.
/// </summary>
public static class PaymentsLeftOpen
{
    /// <summary>Settles them; what was done comes back.</summary>
    public static InterruptedPayments Settle(IServiceProvider services) => SettleAsync(services).GetAwaiter().GetResult();

    private static async Task<InterruptedPayments> SettleAsync(IServiceProvider services)
    {
        var documents = services.GetRequiredService<IDocumentStore>();
        var clock = services.GetRequiredService<IClock>();
        var jobs = services.GetService<IPrintJobStore>();
        if (services.GetService<FiscalPrintQueue>() is { } queue) await queue.RecoverAsync().ConfigureAwait(false);
        int closed = 0, reopened = 0, waiting = 0;
        foreach (var id in await documents.GetPayingAsync().ConfigureAwait(false))
        {
            var job = jobs is null ? null : await jobs.GetAsync(id).ConfigureAwait(false);
            if (job is { State: PrintJobState.Printed } && await documents.GetAsync(id).ConfigureAwait(false) is { } document)
            {
                await documents.CloseAsync(document, FiscalMode.Fiscal, clock.Now).ConfigureAwait(false);
                closed++;
            }
            else if (job is null or { State: PrintJobState.Failed })
            {
                await documents.ReopenAsync(id, clock.Now).ConfigureAwait(false);
                reopened++;
            }
            else waiting++;
        }
        return new InterruptedPayments(closed, reopened, waiting);
    }
}
