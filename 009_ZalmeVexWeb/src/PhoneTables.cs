/*
 * Runs one phone tab's table screen for the logged-in waiter. It builds floor tiles from sections,
 * open documents, table memos, locks and kitchen states, then lets the waiter open one table's
 * bill, order on it, confirm rounds and leave. Opening a table takes its lock under a per-instance
 * device id and keeps the lock alive with a timer. LeaveAsync or DisposeAsync gives it back. Bill,
 * ReadOnlyBecause, CanTakeOver and JustSeated are the shared state: OpenAsync and TakeOverAsync
 * set them, the keypad methods check MayOrder before touching the bill, and LeaveAsync clears
 * them.
 */
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Web;

/// <summary>
/// One tab's tables app: sections, tiles and one open bill at a time.
/// </summary>
public sealed class PhoneTables : IAsyncDisposable
{
    private readonly PhoneSession _session;
    private readonly ZalmeVex.Core.Application.SalesService _sales;
    private readonly ZalmeVex.Core.Ports.IMasterDataStore _masterData;
    /// <summary>
    /// The services from here on that are declared nullable are optional; when one is null, the
    /// feature it backs is skipped (no modifiers, kitchen lamps, printing, memos, day messages,
    /// call handling or sold-out marks).
    /// </summary>
    private readonly IModifierStore? _modifiers;
    private readonly IDocumentStore _documents;
    private readonly ISettingsStore _settings;
    private readonly TableLocks _locks;
    private readonly FloorSignal _signal;
    private readonly KitchenBoard? _board;
    private readonly IClock _clock;
    private readonly BusinessDay _businessDay;
    private readonly IRoundPrinter? _printer;
    private readonly ITableStateStore? _states;
    private readonly IDayMessageStore? _messages;
    private readonly TableCalls? _calls;
    private readonly SoldOut? _soldOut;

    /// <summary>
    /// Each instance gets its own id, so two tabs of the same waiter are different lock holders;
    /// every lock call passes this id, and DisposeAsync releases all locks under it.
    /// </summary>
    private readonly string _device = $"phone:{Guid.NewGuid():N}";
    /// <summary>
    /// Set only by OpenAsync once this device holds the table's lock, and disposed by LeaveAsync.
    /// </summary>
    private Timer? _heartbeat;

    public PhoneTables(PhoneSession session, SalesService sales, IMasterDataStore masterData,
                       IDocumentStore documents, ISettingsStore settings, TableLocks locks,
                       FloorSignal signal, IClock clock, BusinessDay businessDay,
                       IRoundPrinter? printer = null, ITableStateStore? states = null,
                       IDayMessageStore? messages = null, TableCalls? calls = null,
                       SoldOut? soldOut = null, KitchenBoard? board = null,
                       IModifierStore? modifiers = null)
    {
        _modifiers = modifiers;
        _board = board;
        _session = session;
        _sales = sales;
        _masterData = masterData;
        _documents = documents;
        _settings = settings;
        _locks = locks;
        _signal = signal;
        _clock = clock;
        _businessDay = businessDay;
        _printer = printer;
        _states = states;
        _messages = messages;
        _calls = calls;
        _soldOut = soldOut;
    }

    /// <summary>
    /// Throws when nobody is logged in. LeaveAsync reads _session.User directly instead, so it can
    /// still run after a logout.
    /// </summary>
    private Core.Ports.UserInfo User => _session.User ?? throw new InvalidOperationException("Најавете се прво.");

    /// <summary>
    /// This is the name passed to TryTake, so other devices show it when they find the table
    /// locked.
    /// </summary>
    private string DeviceName => $"телефонот „{_session.PhoneName}“";

    /// <summary>The bill on screen. Null when you are looking at the floor.</summary>
    public Document? Bill { get; private set; }

    /// <summary>
    /// Why you cannot ring something up on this bill. Null means you can.
    /// </summary>
    public string? ReadOnlyBecause { get; private set; }

    /// <summary>You are looking at someone else's table and may take it over.</summary>
    public bool CanTakeOver { get; private set; }

    /// <summary>
    /// You just opened a table that was free: the guests pad should pop up once,
    /// and only once, before you put anything on the bill.
    /// </summary>
    public bool JustSeated { get; private set; }

    /// <summary>
    /// Every keypad method checks this before changing the bill.
    /// </summary>
    public bool MayOrder => Bill != null && ReadOnlyBecause == null;

    // === what you see === //

    public async Task<PhoneFloor> FloorAsync(Guid? sectionId, bool overview = false)
    {
        var user = User;
        var sections = await _masterData.GetSectionsAsync().ConfigureAwait(false);
        // Uses the requested section if it still exists, else the first one. With no sections,
        // FirstOrDefault yields Guid.Empty and no tables are loaded.
        var section = sectionId is Guid wanted && sections.Any(s => s.Id == wanted)
            ? wanted
            : sections.Select(s => s.Id).FirstOrDefault();

        // "Only mine" is remembered per waiter; the overview ignores it.
        var mineOnly = !overview && await _settings.GetBoolAsync(SettingKeys.FloorMineOnly(user.Id), false).ConfigureAwait(false);
        // Passed to TableAccess.MaySeeAmount for each tile, together with the user and the bill
        // owner.
        var seeOthers = await _settings.GetBoolAsync("tables.waiters_see_other_amounts", true).ConfigureAwait(false);

        // Open documents of every owner. Per table they are sorted by OpenedAt, so bills[0] is the
        // oldest bill and its owner is the one named on the tile.
        var open = await _documents.GetOpenAsync(ownerUserId: null).ConfigureAwait(false);
        var byTable = open.Where(o => o.TableId != null)
                          .GroupBy(o => o.TableId!.Value)
                          .ToDictionary(g => g.Key, g => g.OrderBy(o => o.OpenedAt).ToList());
        // Without a table state store there are no remarks or reservations.
        var memos = _states == null
            ? new Dictionary<Guid, TableMemo>()
            : (await _states.GetAllAsync().ConfigureAwait(false)).ToDictionary(m => m.TableId);

        var tables = section == Guid.Empty
            ? Array.Empty<Core.Ports.TableInfo>()
            : await _masterData.GetTablesAsync(section).ConfigureAwait(false);

        var now = _clock.Now;
        // Kitchen states are fetched once for every table-bound open document, not only this
        // section's, and each tile then filters them in KitchenOf.
        var kitchen = _board == null
            ? Array.Empty<KitchenState>()
            : await _board.StatesAsync(open.Where(o => o.TableId != null).Select(o => o.Id).ToArray()).ConfigureAwait(false);

        var timers = await FloorTimerSettings.ReadAsync(_settings).ConfigureAwait(false);
        // Caches owner display names by user id, so each owner is looked up at most once per call.
        var owners = new Dictionary<long, string>();
        var tiles = new List<PhoneTableTile>();
        foreach (var table in tables)
        {
            byTable.TryGetValue(table.Id, out var bills);
            memos.TryGetValue(table.Id, out var memo);

            var busy = bills is { Count: > 0 };
            // Non-null when another device holds this table's lock; its device and user names fill
            // HeldBy.
            var held = _locks.HeldByOther(table.Id, _device);

            string? served = null;
            // The owner is named only in the overview or when none of the bills are this waiter's.
            // The waiter's own tables carry no Owner.
            if (busy && (overview || bills!.All(b => b.OwnerUserId != user.Id)))
            {
                var ownerId = bills![0].OwnerUserId;
                if (!owners.TryGetValue(ownerId, out served))
                {
                    var owner = await _masterData.GetUserAsync(ownerId).ConfigureAwait(false);
                    served = owner?.DisplayName ?? "друг келнер";
                    owners[ownerId] = served;
                }
            }

            // A lock held elsewhere wins over everything, then free, then a bill given, then ownership. Outside the
            // overview, a table with no bills of this waiter is OtherWaiter; in the overview every
            // busy table is drawn as Mine, which its legend calls occupied.
            var state = held != null ? TableState.Locked
                : !busy ? TableState.Free
                : bills!.Any(b => b.PreBillPrintedAt != null) ? TableState.BillPrinted
                : overview ? TableState.Mine
                : bills!.All(b => b.OwnerUserId != user.Id) ? TableState.OtherWaiter
                : TableState.Mine;

            // Minutes counts from the earliest bill. With bills opened at 12:00 and 12:20 and now
            // at 12:45, the tile shows 45. Late uses that earliest opening and the latest
            // LastOrderAt. Guests is summed over bills, and a reservation shows only on a free
            // table.
            tiles.Add(new PhoneTableTile(
                table.Id, table.Name, state,
                // Amounts only where this waiter may see them.
                Amount: busy && bills!.Any(b => TableAccess.MaySeeAmount(user, b.OwnerUserId, seeOthers))
                    ? MoneyText.Format(bills!.Sum(b => b.Total.Amount)) : null,
                Minutes: busy ? FloorTimer.Minutes(bills!.Min(b => b.OpenedAt), now) : null,
                Late: busy && FloorTimer.Of(bills!.Min(b => b.OpenedAt),
                                            bills!.Max(b => b.LastOrderAt), now, timers) != default,
                Guests: busy ? bills!.Sum(b => b.Guests) : 0,
                Owner: served,
                HasNote: busy && !string.IsNullOrWhiteSpace(memo?.Note),
                Reservation: !busy && memo is { IsReserved: true }
                    ? (memo.ReservedTime + " " + memo.ReservedName).Trim() : null,
                HeldBy: held == null ? null : $"{held.DeviceName} · {held.UserName}",
                Faded: mineOnly && busy && bills!.All(b => b.OwnerUserId != user.Id),
                Kitchen: KitchenOf(bills, kitchen)?.Text,
                KitchenDone: KitchenOf(bills, kitchen)?.Done ?? false));
        }

        // Messages for this business day.
        var messages = _messages == null
            ? new List<string>()
            : (await _messages.GetForDayAsync(_businessDay.DateOf(now)).ConfigureAwait(false)).Select(m => m.Text).ToList();

        // mineOnly is returned so the screen can show the toggle; in the overview it is false.
        return new PhoneFloor(sections, section, tiles, messages, mineOnly);
    }

    /// <summary>
    /// Kitchen state of this table's open documents. Done wins over still
    /// cooking, because that is the one a waiter must not miss.
    /// </summary>
    private static (string Text, bool Done)? KitchenOf(
        List<OpenDocumentInfo>? bills, IReadOnlyList<KitchenState> states)
    {
        // No bills or no kitchen states means no kitchen text on the tile.
        if (bills is not { Count: > 0 } || states.Count == 0)
            return null;

        // Keeps only the states belonging to this table's own bills.
        var own = states.Where(s => bills.Any(b => b.Id == s.DocumentId)).ToList();
        if (KitchenBoard.DoneText(own) is { } done)
            return ("🍽 " + done, true);
        return KitchenBoard.WorkingText(own) is { } working
            ? (working, false)
            : null;
    }

    /// <summary>
    /// Writes "1" or "0" under the per-waiter key that FloorAsync reads back.
    /// </summary>
    public Task SetMineOnlyAsync(bool mineOnly) =>
        _settings.SetAsync(SettingKeys.FloorMineOnly(User.Id), mineOnly ? "1" : "0");

    // === opening === //

    /// <summary>Takes the table. Returns a reason string when it cannot have it.</summary>
    public async Task<string?> OpenAsync(Guid tableId)
    {
        var user = User;
        // Leaving first releases the previous table's lock and may cancel its empty bill, which
        // keeps this tab to one table at a time.
        await LeaveAsync().ConfigureAwait(false);

        // Tables are fetched per section, so the table is found by scanning every section. If no
        // section has it, the table was removed.
        var sectionIds = (await _masterData.GetSectionsAsync().ConfigureAwait(false)).Select(s => s.Id).ToList();
        Core.Ports.TableInfo? table = null;
        foreach (var sectionId in sectionIds)
        {
            var tables = await _masterData.GetTablesAsync(sectionId).ConfigureAwait(false);
            table = tables.FirstOrDefault(t => t.Id == tableId);
            if (table is not null)
                break;
        }
        if (table is null)
            return "Масата повеќе не постои.";

        // Opening a table answers the guests' call.
        if (_calls is not null)
            await _calls.HandleAsync(tableId).ConfigureAwait(false);

        // TryTake returns null when this device got the lock, otherwise the current holder. With a
        // holder, an open bill is shown read-only, with no lock and no heartbeat, and takeover is
        // not offered.
        var holder = _locks.TryTake(tableId, _device, DeviceName, user.Id, user.DisplayName);
        if (holder != null)
        {
            var open = await _documents.GetOpenForTableAsync(tableId).ConfigureAwait(false);
            if (open is null)
                return $"„{table.Name}“ е отворена на {holder.DeviceName} ({holder.UserName}).";

            Bill = await _sales.GetRequiredAsync(open.Id).ConfigureAwait(false);
            ReadOnlyBecause = $"Отворена на {holder.DeviceName} ({holder.UserName}). Почекајте да ја затвори.";
            CanTakeOver = false;
            JustSeated = false;
            return null;
        }

        try
        {
            // Checked before OpenBillAsync, so JustSeated reflects the table as it was when
            // tapped.
            var existing = await _documents.GetOpenForTableAsync(tableId).ConfigureAwait(false);
            JustSeated = existing is null;
            Bill = await _sales.OpenBillAsync(user.Id, tableId, table.Name, default(DocumentKind)).ConfigureAwait(false);
        }
        catch
        {
            // A failed open must not leave the table locked by this device; the exception still
            // propagates.
            _locks.Release(tableId, _device);
            throw;
        }

        // Decides whether this waiter may order on the bill just opened.
        await ReadAccessAsync().ConfigureAwait(false);

        // Opened it, so the lamp goes out. Another waiter's table, however,
        // does not go out under this device: reading someone else's bill is
        // not the same thing as the kitchen having seen it.
        if (_board != null && ReadOnlyBecause == null)
            await _board.AcknowledgeAsync(Bill.Id).ConfigureAwait(false);

        // The lock is touched every Heartbeat, with the first touch one Heartbeat after opening.
        _heartbeat = new Timer(_ => _locks.Touch(tableId, _device), null, Heartbeat, Heartbeat);
        _signal.Raise();
        return null;
    }

    /// <summary>
    /// The bill's server gets a writable bill. Anyone else gets a read-only bill with takeover
    /// offered. When waiters may not see others' tables, the reason is shortened, but CanTakeOver
    /// stays true.
    /// </summary>
    private async Task ReadAccessAsync()
    {
        if (Bill is null) return;

        if (TableAccess.MayServe(Bill.OwnerUserId, User.Id))
        {
            ReadOnlyBecause = null;
            CanTakeOver = false;
            return;
        }

        var owner = await _masterData.GetUserAsync(Bill.OwnerUserId).ConfigureAwait(false);
        ReadOnlyBecause = $"Масата ја служи {owner?.DisplayName ?? "друг келнер"}. Можете да ја видите, но не и да нарачувате.";
        CanTakeOver = true;

        if (!await _settings.GetBoolAsync("tables.waiters_see_others", true).ConfigureAwait(false))
        {
            ReadOnlyBecause = $"Масата ја служи {owner?.DisplayName ?? "друг келнер"}.";
        }
    }

    /// <summary>
    /// Lines are shown to the serving waiter and supervisors, and to everyone while the setting is
    /// on; it defaults to on.
    /// </summary>
    public async Task<bool> MaySeeLinesAsync()
    {
        return Bill is not null
            && (TableAccess.MayServe(Bill.OwnerUserId, User.Id) || User.IsSupervisor
                || await _settings.GetBoolAsync("tables.waiters_see_others", true).ConfigureAwait(false));
    }

    /// <summary>
    /// The count is stored only when ordering is allowed and positive. JustSeated is cleared
    /// anyway, so the guests pad does not pop up again.
    /// </summary>
    public async Task SetGuestsAsync(int guests)
    {
        if (MayOrder && guests > 0)
            await _sales.SetGuestsAsync(Bill!, guests).ConfigureAwait(false);
        JustSeated = false;
    }

    /// <summary>
    /// Transfer this table to the current waiter. Needs the PIN of the table's
    /// waiter or of a supervisor — a wrong PIN does not take the table.
    /// </summary>
    public async Task<string?> TakeOverAsync(string pin)
    {
        // Needs a bill bound to a table, and ReadAccessAsync must have offered takeover.
        if (Bill is not { TableId: { } table } || !CanTakeOver)
            return "Нема што да се преземе.";

        // A null confirmer means the PIN was rejected, so the session's refusal text or a default
        // is shown. A valid PIN from someone who may not approve gets its own message, and the
        // table stays untouched.
        var confirmer = await _session.ConfirmAsync(pin).ConfigureAwait(false);
        if (confirmer is null || !TableAccess.MayApproveTakeOver(confirmer, Bill!.OwnerUserId))
            return confirmer is null ? _session.RefusalText ?? "Погрешен ПИН." : "Тоа не е ПИН на келнерот на масата или на супервизор.";

        // After the transfer the bill is reloaded and access re-read, which clears ReadOnlyBecause
        // now that this waiter serves the table.
        await _sales.TransferTableAsync(table, User.Id, confirmer.Id).ConfigureAwait(false);
        Bill = await _sales.GetRequiredAsync(Bill.Id).ConfigureAwait(false);
        await ReadAccessAsync().ConfigureAwait(false);
        _signal.Raise();
        return null;
    }

    // === the keypad === //

    /// <summary>
    /// Modifier groups assigned to a product. An empty answer means the line
    /// goes in without asking.
    /// </summary>
    public async Task<IReadOnlyList<ModifierGroup>> ModifierGroupsAsync(ProductInfo product) =>
        _modifiers == null
            ? Array.Empty<ModifierGroup>()
            : (await _modifiers.GetAsync().ConfigureAwait(false)).For(product.Id, product.GroupId);

    public async Task<string?> AddWithModifiersAsync(ProductInfo product, ModifierChoice choice, decimal quantity)
    {
        if (!MayOrder) return ReadOnlyBecause ?? "Отворете маса прво.";
        try
        {
            // Split by guest: the line goes to the first guest with lines, else guest 1.
            var seat = Bill!.IsSplitByGuest ? Bill.GuestsWithLines.FirstOrDefault(1) : (int?)null;
            await _sales.AddWithModifiersAsync(Bill!, product, choice, Quantity.FromDecimal(quantity), User.Id, seat).ConfigureAwait(false);
            return null;
        }
        catch (InvalidOperationException e)
        {
            // Only InvalidOperationException becomes a message for the screen; other exceptions
            // propagate.
            return e.Message;
        }
    }

    public async Task<string?> AddAsync(ProductInfo product, decimal quantity = 1m)
    {
        if (!MayOrder) return ReadOnlyBecause ?? "Отворете маса прво.";
        try
        {
            var seat = Bill!.IsSplitByGuest ? Bill.GuestsWithLines.FirstOrDefault(1) : (int?)null;
            await _sales.AddProductAsync(Bill!, product, Quantity.FromDecimal(quantity), User.Id, seat).ConfigureAwait(false);
            return null;
        }
        catch (InvalidOperationException e)
        {
            return e.Message;
        }
    }

    public async Task<string?> SetQuantityAsync(Guid lineId, decimal quantity)
    {
        if (!MayOrder) return ReadOnlyBecause;
        try
        {
            // Negative input is clamped, so -1 is stored as 0.
            await _sales.SetQuantityAsync(Bill!, lineId, Quantity.FromDecimal(Math.Max(0, quantity))).ConfigureAwait(false);
            return null;
        }
        catch (InvalidOperationException e)
        {
            return e.Message;
        }
    }

    /// <summary>
    /// Sets the comment of a bill line and, when given, the portion ordered.
    /// </summary>
    public async Task<string?> SetCommentAsync(Guid lineId, string? comment, decimal? portion)
    {
        if (!MayOrder) return ReadOnlyBecause;
        try
        {
            // The portion is converted only when given; otherwise null goes through.
            await _sales.SetCommentAsync(Bill!, lineId, comment, portion is { } p ? Quantity.FromDecimal(p) : null).ConfigureAwait(false);
            return null;
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException)
        {
            // Unlike the other keypad methods, this one also turns ArgumentException into a
            // message.
            return e.Message;
        }
    }

    public async Task<string?> ConfirmAsync()
    {
        // Does nothing and reports no problem when ordering is not allowed or the current round is
        // empty.
        if (!MayOrder || !Bill!.CurrentRound.Any()) return null;

        var round = await _sales.ConfirmRoundAsync(Bill, User.Id).ConfigureAwait(false);
        // The floor is signalled before printing, so a print failure does not hide the confirmed
        // round. The failure comes back as text and the round stays confirmed.
        _signal.Raise();

        var problem = _printer is null ? null
            : await _printer.PrintRoundAsync(Bill, round, User.DisplayName).ConfigureAwait(false);
        return problem is null ? null : $"Нарачката е потврдена, но слипот не е испечатен: {problem}";
    }

    public async Task LeaveAsync()
    {
        // The heartbeat stops first, so the lock is not touched again while being released.
        _heartbeat?.Dispose();
        _heartbeat = null;

        if (Bill is { } bill)
        {
            // Bill is cleared before the awaits, so the screen shows no bill while the cancel is
            // running.
            Bill = null;
            // Only a writable bill with a logged-in user is cancelled: when empty, or through
            // CancelIfAllLinesCancelledAsync. ReadOnlyBecause is still the value for this bill
            // here, because it is reset only after this block.
            if (bill.IsEmpty && ReadOnlyBecause is null && _session.User is not null)
                await _sales.CancelAsync(bill, _session.User.Id).ConfigureAwait(false);
            else if (ReadOnlyBecause is null && _session.User is not null)
                // A bill whose every line was cancelled is cancelled as well.
                await _sales.CancelIfAllLinesCancelledAsync(bill, _session.User.Id).ConfigureAwait(false);

            // The lock is released under this device id for the bill's table.
            if (bill.TableId is { } table)
                _locks.Release(table, _device);
            _signal.Raise();
        }

        // Reset whether or not a bill was open, so the floor view starts clean.
        ReadOnlyBecause = null;
        CanTakeOver = false;
        JustSeated = false;
    }

    // === menu === //

    public async Task<IReadOnlyList<Core.Ports.ProductGroupInfo>> GroupsAsync() =>
        (await _masterData.GetGroupsAsync().ConfigureAwait(false))
        .Where(g => g.ShowInSale)
        .OrderBy(g => g.SortOrder)
        .ToList();

    /// <summary>Whether any group is hidden from sale.</summary>
    public async Task<bool> HasHiddenGroupsAsync() =>
        (await _masterData.GetGroupsAsync().ConfigureAwait(false)).Any(g => !g.ShowInSale);

    /// <summary>
    /// A null group id lists the products of hidden groups; HasHiddenGroupsAsync tells whether that
    /// list has any groups behind it.
    /// </summary>
    public Task<IReadOnlyList<ProductInfo>> ProductsAsync(long? groupId) =>
        groupId is { } g ? _masterData.GetProductsOfGroupAsync(g) : _masterData.GetProductsOfHiddenGroupsAsync();

    /// <summary>
    /// At most 40 matches are asked for.
    /// </summary>
    public Task<IReadOnlyList<ProductInfo>> SearchAsync(string text) =>
        _masterData.SearchProductsAsync(text, 40);

    /// <summary>
    /// Serves as both the first delay and the period of the lock heartbeat.
    /// </summary>
    public static readonly TimeSpan Heartbeat = TimeSpan.FromSeconds(30);

    /// <summary>
    /// False when no sold-out service is present.
    /// </summary>
    public bool IsSoldOut(long productId) => _soldOut?.IsOff(productId) == true;

    /// <summary>
    /// Null without a table state store or without a memo for the table.
    /// </summary>
    public async Task<string?> NoteAsync(Guid tableId) =>
        _states is null ? null : (await _states.GetAsync(tableId).ConfigureAwait(false))?.Note;

    /// <summary>
    /// The finally block releases every lock held under this device even if LeaveAsync throws.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try { await LeaveAsync().ConfigureAwait(false); }
        finally { _locks.ReleaseAll(_device); }
    }
}
