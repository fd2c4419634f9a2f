using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Licensing;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Core.Application;

/// <summary>
/// How a payment ended: whether it went through, the fiscal number if one was given,
/// and what the fiscal printer reported.
/// </summary>
public sealed record PaymentOutcome(
    bool Success,
    int? Number,
    FiscalPrintResult Print);

/// <summary>
/// What a merged bill was made of, for the split stamp on the survivor: the document
/// it absorbed, the table, and how many lines came over.
/// </summary>
public sealed record MergedSource(Guid DocumentId, string TableName, int Lines);

/// <summary>
/// What it takes to write a void: the storno, its payments, and the fiscal mode.
/// </summary>
public sealed record VoidAttempt(
    Document Storno,
    IReadOnlyList<Payment> Payments,
    FiscalMode FiscalMode);

/// <summary>
/// What startup found half-done last time and put right: groups either committed fully
/// (closed), rolled back fully (reopened), or nothing recorded yet and still waiting
/// (waiting goes to the operator, not to a log).
/// </summary>
public readonly record struct InterruptedPayments(
    int Closed, int Reopened, int Waiting);

/// <summary>
/// Thrown when payment is asked at a total other than the one on screen: a table bill
/// won the server between the screen and the click. The reconciling caller saves the
/// fresh total and asks the question again.
/// </summary>
public sealed class BillChangedException : InvalidOperationException
{
    /// <summary>
    /// The total the server has now.
    /// </summary>
    public Money Total { get; }
}

/// <summary>
/// Products that are not there today: the sold-out board and the recipe-level 86s, combined.
/// <para>The storage rule (which table, the duplicate-day row) is <c>ISoldOutStore</c>'s
/// doing, and the map's quiet frame (<c>FrameGuard</c>) never touches this: it reads
/// <c>IsOff</c> through the optional lane every other away-state reads, which is what keeps
/// the grid and the wall from ticking when nothing changed.</para>
/// </summary>
public sealed class SoldOut : IProductGate
{
    /// <summary>Tells the other devices that the list changed: sync pushes it right away.</summary>
    public event EventHandler? Changed;

    public SoldOut(ISoldOutStore store, IClock clock, BusinessDay businessDay)
    {
        _store = store;
        _clock = clock;
        _businessDay = businessDay;
    }

    private readonly ISoldOutStore _store;
    private readonly IClock _clock;
    private readonly BusinessDay _businessDay;
    private DateOnly _day;
    /// <summary>
    /// The set is replaced whole, never changed in place, so readers can keep a reference and walk
    /// it safely.
    /// </summary>
    private volatile HashSet<long> _off = new();

    /// <summary>
    /// The business day comes from BusinessDay rather than the calendar date, so the cache goes
    /// stale when BusinessDay moves to a new day, not at midnight.
    /// </summary>
    private DateOnly Today => _businessDay.DateOf(_clock.Now);

    /// <summary>
    /// The products that are off today. Empty when the cached set is not this business
    /// day's: a new day opens with a full menu before anyone has turned on more than
    /// <see cref="LoadAsync"/> said.
    /// </summary>
    public IReadOnlyCollection<long> Off =>
        _day == Today ? _off : new HashSet<long>();

    /// <summary>
    /// Whether a product must not sell today. Reads a snapshot so every caller walks
    /// the same state, and rolls quietly into an empty set when the cached day has
    /// gone stale.
    /// </summary>
    public bool IsOff(long productId) =>
        _day == Today && _off.Contains(productId);

    /// <summary>
    /// Reads today's list from the store and recalls it. Start-up, the same device
    /// after a restart (the duplicate rule's restore belongs to whoever opens the
    /// window), and again after a remote change.
    /// </summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // The day is read once before the await so the set and _day agree, even if the business
        // day turns over while the store is being read.
        var today = Today;
        var ids = await _store.GetAsync(today, cancellationToken).ConfigureAwait(false);
        // _off is volatile but _day is not, and the two are set separately. A reader between these
        // lines can pair the new day with the old set.
        _day = today;
        var set = new HashSet<long>();
        foreach (var id in ids) set.Add(id);
        // The set is filled in full before it is published, so readers never see it half built.
        _off = set;
    }

    /// <summary>
    /// Turns one product off or on for today and recalls it.
    /// </summary>
    public async Task SetAsync(
        long productId, bool off, long? userId,
        CancellationToken cancellationToken = default)
    {
        // Taken once so the store write and the reload below name the same business day.
        var today = Today;
        if (off)
        {
            await _store.SetAsync(productId, today, userId, _clock.Now, cancellationToken)
                        .ConfigureAwait(false);
        }
        else
        {
            await _store.ClearAsync(productId, today, cancellationToken).ConfigureAwait(false);
        }
        // Reloading from the store, rather than editing the cached set, keeps the cache equal to
        // what the store holds, including rows other devices wrote.
        await LoadAsync(cancellationToken).ConfigureAwait(false);
        // Raised only after the reload, so handlers that read Off or IsOff already see the change.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Null means the product may sell; any text is the reason shown to the user.
    /// </summary>
    public string? WhyNot(long productId)
        => IsOff(productId)
            ? "Овој артикл го нема денес. Супервизорот може да го врати во „Администрација → Нема денес“."
            : null;
}

/// <summary>
/// Several gates as one. Each reader gets this class and never knows there are several, so
/// adding a kind of "not today" is one constructor argument here and no call site anywhere.
/// Order decides which reason is shown when more than one applies.
/// </summary>
public sealed class ProductGates : IProductGate
{
    private readonly IProductGate[] _gates;

    /// <summary>
    /// The array is kept as given, and its order is the priority: the first gate with a reason
    /// wins.
    /// </summary>
    public ProductGates(params IProductGate[] gates) => _gates = gates;

    /// <summary>
    /// FirstOrDefault stops at the first non-null reason, so gates after it are not asked. With no
    /// gates, everything sells.
    /// </summary>
    public string? WhyNot(long productId) =>
        _gates.Select(g => g.WhyNot(productId)).FirstOrDefault(why => why is not null);
}

/// <summary>
/// Wakes the sync loop when a local save wants to reach the branch server without
/// waiting for the next sealed ticket to bring it along.
///
/// The loop already pushes on its own, but it pushes the whole queue in a fixed
/// order: kitchen departments, printer routes, table plans, promotions, vouchers.
/// A manager who edits a menu group can be queued behind a plan drawing, and
/// whoever's waiting on the new product meanwhile has not got it. Calling
/// <see cref="PushNow"/> from the save moves the menu change to the front; the
/// base push runs quietly and comes back around again.
///
/// Pull is the same thing against the branch server's own push queue: a cake put on
/// sold-out here has to reach the other devices on its own push. Left until the next
/// sale, the branch's front cannot stop you from charging it.
/// </summary>
public sealed class SyncSignals
{
    private readonly SemaphoreSlim _wake = new(0, 1);
    private readonly object _pullLock = new();

    // Null means everything. Named parts mean the save knows exactly which table it changed,
    // and the other sections do not need to wait behind a widget push they have nothing to
    // do with.
    private bool _pullWanted;
    private HashSet<string>? _pullParts;

    public void PushNow() => Wake();

    /// <summary>
    /// Asks for a pull of everything from the branch server and wakes the loop, because
    /// someone needs the branch's view updated now rather than at the next heartbeat.
    /// </summary>
    public void PullNow()
    {
        lock (_pullLock)
        {
            _pullWanted = true;
            _pullParts = null;
        }
        Wake();
    }

    /// <summary>
    /// Asks for a pull of specific parts only. Several calls join in one set, and a plain
    /// <see cref="PullNow()"/> anywhere in the middle wins and makes it a full run.
    /// </summary>
    public void PullNow(IEnumerable<string> parts)
    {
        ArgumentNullException.ThrowIfNull(parts);
        // Blank and whitespace names are dropped and the rest trimmed, so " menu " and "menu" ask
        // for the same part.
        var joined = parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()).ToList();
        // Nothing usable named is treated as a request for everything, not as no request at all.
        if (joined.Count == 0) { PullNow(); return; }
        lock (_pullLock)
        {
            // A fresh set opens only when nothing is waiting. If a full pull is already waiting,
            // _pullParts stays null and the union below does nothing, so the full run is never
            // narrowed back to parts.
            if (!_pullWanted) { _pullWanted = true; _pullParts = new(StringComparer.OrdinalIgnoreCase); }
            _pullParts?.UnionWith(joined);
        }
        Wake();
    }

    /// <summary>Takes the waiting request away, so one of them makes one pull. True when there was one.</summary>
    public bool TakePullRequest() => TakePull(out _);

    /// <summary>
    /// Takes the waiting request and hands over what it asked for: null means the whole
    /// catalogue, otherwise exactly the named parts.
    /// </summary>
    public bool TakePull(out IReadOnlySet<string>? parts)
    {
        lock (_pullLock)
        {
            // Parts are only handed over when a request is waiting; with none, the out value is
            // null just like a full pull, so callers must check the return value first.
            parts = _pullWanted ? _pullParts : null;
            var taken = _pullWanted;
            // Flag and set are both cleared under the same lock as the writers, so a request
            // arriving now starts a new one and is not lost into the pull being taken.
            _pullWanted = false;
            _pullParts = null;
            return taken;
        }
    }

    /// <summary>
    /// Waits for the next request or the timeout, whichever comes first. True when woken
    /// by a request: the loop uses that to run early rather than after the heartbeat.
    /// </summary>
    public Task<bool> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
        => _wake.WaitAsync(timeout, cancellationToken);

    private void Wake()
    {
        // One waiting request is enough: a second one to catch up arrives after the
        // pass already running is done, and nothing that is waiting would not be sent.
        try { _wake.Release(); } catch (SemaphoreFullException) { }
    }
}

/// <summary>
/// One remote-call row as the window reads it. HandledAt is null while the POS has not
/// answered yet, and that is the only state the branch screen looks for.
/// </summary>
public sealed record RemoteTableCall(
    long Id, string Token, string Table, string Kind, DateTime At, DateTime? HandledAt);

/// <summary>
/// A table the POS end of the line asked the waiter to come to: the parsed form of one
/// open remote-call row that is still waiting.
/// </summary>
public sealed record OpenTableCall(Guid TableId, string Kind, DateTime At)
{
    /// <summary>A bill is on the way, not a waiter.</summary>
    public bool WantsBill => Kind == "bill";
}
