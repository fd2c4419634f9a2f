/*
 * Gathers the figures shown on an owner's dashboard, split into three independent reads.
 * TodayAsync covers the current day's money, last week's same day cut at the same minute, open
 * tables, kitchen backlog and tables with failed slips. PeopleAsync covers shifts, per-user
 * totals, cancellations, the latest cash settlement and the last fiscal closure. MoreAsync covers
 * messages, reservations, a seven-day turnover row, sold-out items and active price rules. Each
 * optional dependency left null makes its part come back empty, zero or null instead of failing.
 */
namespace ZalmeVex.Web;

using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data.Reports;

/// <summary>What runs in the premises: the day at a glance and the
/// food the kitchen has been waiting on longest.</summary>
public sealed class OwnerDashboard
{
    private readonly IDocumentStore _documents;
    private readonly DayReportService _reports;
    private readonly SupervisorReports _control;
    private readonly IClock _clock;
    private readonly BusinessDay _businessDay;
    private readonly IMasterDataStore _masterData;
    private readonly IDbBridge _bridge;
    /// <summary>
    /// The nullable services are optional; every member that reads one checks it for null first and
    /// substitutes an empty or zero result.
    /// </summary>
    private readonly CashSettlementService? _settlements;
    private readonly IWorkShiftStore? _shifts;
    private readonly KitchenBoard? _board;
    private readonly IStationStore? _stations;
    private readonly ISlipFailureStore? _failures;
    private readonly SoldOut? _soldOut;
    private readonly IDayMessageStore? _messages;
    private readonly HappyHour? _happyHour;
    private readonly ITableStateStore? _memos;
    private readonly DashboardBackend? _backend;

    public OwnerDashboard(
        IDocumentStore documents,
        DayReportService reports,
        SupervisorReports control,
        IClock clock,
        BusinessDay businessDay,
        IMasterDataStore masterData,
        IDbBridge bridge,
        CashSettlementService? settlements = null,
        IWorkShiftStore? shifts = null,
        KitchenBoard? board = null,
        IStationStore? stations = null,
        ISlipFailureStore? failures = null,
        SoldOut? soldOut = null,
        IDayMessageStore? messages = null,
        HappyHour? happyHour = null,
        ITableStateStore? memos = null,
        DashboardBackend? backend = null)
    {
        _documents = documents;
        _reports = reports;
        _control = control;
        _clock = clock;
        _businessDay = businessDay;
        _masterData = masterData;
        _bridge = bridge;
        _settlements = settlements;
        _shifts = shifts;
        _board = board;
        _stations = stations;
        _failures = failures;
        _soldOut = soldOut;
        _messages = messages;
        _happyHour = happyHour;
        _memos = memos;
        _backend = backend;
    }

    public DateTime Now => _clock.Now;
    /// <summary>
    /// The business date that BusinessDay.DateOf assigns to the current clock moment; PeopleAsync,
    /// MoreAsync and the message methods key their queries on it.
    /// </summary>
    public DateOnly Today => _businessDay.DateOf(_clock.Now);

    /// <summary>Minutes since the business day opened, wrapping past
    /// midnight.</summary>
    public static int MinutesIntoDay(DateTime moment, TimeOnly dayStart)
    {
        // The subtraction truncates toward zero, and a negative result wraps by one day: with a
        // 06:00 start, 02:30 gives 150 - 360 = -210, then 1230. A moment 30 seconds before the
        // start gives -0.5, which truncates to 0 and does not wrap.
        var into = (int)(moment.TimeOfDay - dayStart.ToTimeSpan()).TotalMinutes;
        return into < 0 ? into + 1440 : into;
    }

    public static IReadOnlyList<HourBar> ByHour(
        IEnumerable<ClosedDocumentInfo> closed)
    {
        var bars = new List<HourBar>();
        // Groups by the calendar hour of ClosedAt, not by hour into the business day, so
        // after-midnight hours sort before the evening ones. Voids subtract their total and every
        // other kind adds it, and hours with no closures get no bar.
        bars.AddRange(closed.GroupBy(c => c.ClosedAt.Hour)
            .Select(g => new HourBar(g.Key,
                g.Aggregate(Money.Zero, (sum, c) =>
                    c.Kind == DocumentKind.Void ? sum - c.Total : sum + c.Total)))
            .OrderBy(b => b.Hour));
        return bars;
    }

    /// <summary>Everything the owner reads first.</summary>
    public async Task<DashboardToday> TodayAsync(
        CancellationToken cancellationToken = default)
    {
        // The day comes from TradingDay, built on the same business day, documents and clock,
        // rather than from the Today property.
        var today = await new TradingDay(_businessDay, _documents, _clock)
            .TodayAsync(cancellationToken).ConfigureAwait(false);
        var now = _clock.Now;
        var summary = await _reports.SummaryAsync(today, today, cancellationToken)
            .ConfigureAwait(false);
        var closedToday = await _documents.GetClosedAsync(today, cancellationToken)
            .ConfigureAwait(false);

        // The same day last week, measured to the same minute.
        var cut = MinutesIntoDay(now, _businessDay.Start);
        var lastWeek = await _documents.GetClosedAsync(today.AddDays(-7), cancellationToken)
            .ConfigureAwait(false);
        // Applies the same void rule as ByHour, but only to last week's closures at or before the
        // cut.
        var lastWeekToNow = lastWeek
            .Where(c => MinutesIntoDay(c.ClosedAt, _businessDay.Start) <= cut)
            .Aggregate(Money.Zero, (sum, c) =>
                c.Kind == DocumentKind.Void ? sum - c.Total : sum + c.Total);

        // Void bills are reported separately and are not part of this count.
        var bills = summary.FiscalBills + summary.NonFiscalBills;
        // IsCash decides the split, so any payment type other than cash is counted as card.
        var cash = summary.Payments.Where(p => IsCash(p.Type))
            .Aggregate(Money.Zero, (sum, p) => sum + p.Total);
        var card = summary.Payments.Where(p => !IsCash(p.Type))
            .Aggregate(Money.Zero, (sum, p) => sum + p.Total);
        var discounts = (await _control.DiscountsByUserAsync(today, today, cancellationToken)
            .ConfigureAwait(false)).Aggregate(Money.Zero, (sum, d) => sum + d.Given);

        var open = await _documents.GetOpenAsync(cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        // Only open receipts count as money on tables.
        var onTables = open.Where(o => o.Kind == DocumentKind.Receipt).ToList();
        var ages = await _control.OpenBillsNowAsync(now, cancellationToken).ConfigureAwait(false);

        var waiting = 0;
        var oldest = 0;
        // Both the board and the station store are needed; otherwise the kitchen figures stay at
        // zero.
        if (_board is not null && _stations is not null)
        {
            var ids = (await _stations.GetAsync(cancellationToken).ConfigureAwait(false))
                .Stations.Select(s => s.Id).ToList();
            // With no stations configured, the board is not queried at all.
            var board = ids.Count == 0
                ? Array.Empty<KitchenTicket>()
                : await _board.OpenAsync(ids, cancellationToken).ConfigureAwait(false);
            waiting = board.Count;
            // Minutes since the earliest ticket was created, truncated, so a ticket 90 seconds old
            // gives 1.
            oldest = board.Count == 0
                ? 0
                : (int)(now - board.Min(t => t.CreatedAt)).TotalMinutes;
        }

        var alerts = new List<string>();
        if (_failures is not null)
        {
            var documentsWithFailure = await _failures.DocumentsWithOpenAsync(cancellationToken)
                .ConfigureAwait(false);
            // Lists the open documents that have an open slip failure, by table name, with a fixed
            // label for documents that have no table name.
            alerts = open.Where(o => documentsWithFailure.Contains(o.Id))
                .Select(o => o.TableName.Length == 0 ? "брза продажба" : o.TableName)
                .ToList();
        }

        return new DashboardToday(
            Turnover: summary.Turnover,
            LastWeekToNow: lastWeek.Count == 0 ? null : lastWeekToNow,
            Bills: bills,
            Average: bills == 0 ? Money.Zero : new Money(summary.Turnover.Minor / bills),
            Cash: cash,
            Card: card,
            Discounts: discounts,
            Voids: summary.VoidBills,
            ByHour: ByHour(closedToday),
            ByHourLastWeek: ByHour(lastWeek),
            OpenTables: onTables.Select(o => o.TableId).Distinct().Count(),
            OnTables: onTables.Aggregate(Money.Zero, (sum, o) => sum + o.Total),
            Longest: ages.Count == 0 ? null : ages.MaxBy(a => a.Age),
            KitchenWaiting: waiting,
            KitchenOldestMinutes: oldest,
            FailedSlipTables: alerts);
    }

    /// <summary>Who is working, and what the money looks like.</summary>
    public async Task<DashboardPeople> PeopleAsync(
        CancellationToken cancellationToken = default)
    {
        var today = Today;
        // The shift query uses the business day's time range, not the calendar date.
        var (from, to) = _businessDay.RangeOf(today);
        var byUser = await _reports.ByUserAsync(today, today, cancellationToken)
            .ConfigureAwait(false);
        var shifts = new List<Working>();
        if (_shifts is not null)
            // Open shifts first, then by when they began.
            foreach (var shift in (await _shifts.GetAsync(from, to, cancellationToken)
                .ConfigureAwait(false)).OrderBy(s => s.Out is not null).ThenBy(s => s.In))
            {
                var total = byUser.FirstOrDefault(u => u.UserId == shift.UserId).Total;
                shifts.Add(new Working(shift.UserName, shift.In, shift.Out, total));
            }

        var cancelled = await _control.CancelledLinesByUserAsync(today, today, cancellationToken)
            .ConfigureAwait(false);
        // The most recent settlement of the day that is not cancelled. The cast to the nullable
        // type makes FirstOrDefault return null when there is none.
        var settlement = _settlements is null
            ? null
            : (await _settlements.OfDayAsync(today, cancellationToken).ConfigureAwait(false))
                .Where(s => !s.IsCancelled)
                .OrderByDescending(s => s.CreatedAt)
                .Cast<CashSettlement?>()
                .FirstOrDefault();

        // Reads only the newest fiscal_closure row. If there is no row, or its created_at is
        // missing, last is null.
        var z = await _bridge.QueryAsync(
            "SELECT z_number, created_at FROM fiscal_closure ORDER BY created_at DESC LIMIT 1;",
            null, cancellationToken)
            .ConfigureAwait(false);
        (int? Number, DateTime At)? last = z.First?.GetDateTime("created_at") is { } at
            ? (z.First!.GetInt32("z_number"), at)
            : null;

        // Per-user totals are ranked by minor units, highest first.
        var ranked = new List<UserTotal>();
        ranked.AddRange(byUser.OrderByDescending(u => u.Total.Minor));
        var list = ranked;
        return new DashboardPeople(
            shifts,
            list,
            cancelled,
            settlement,
            last);
    }

    /// <summary>The less urgent figures, kept apart so they do not slow
    /// the first screen down.</summary>
    public async Task<DashboardMore> MoreAsync(
        CancellationToken cancellationToken = default)
    {
        var today = Today;
        var messages = _messages is null
            ? Array.Empty<DayMessage>()
            : await _messages.GetForDayAsync(today, cancellationToken).ConfigureAwait(false);
        // Only reserved memos are kept, earliest reserved time first.
        var memos = _memos is null
            ? new List<TableMemo>()
            : ((await _memos.GetAllAsync(cancellationToken).ConfigureAwait(false))
                .Where(m => m.IsReserved)
                .OrderBy(m => m.ReservedTime)
                .ToList());
        var week = new List<(DateOnly Day, Money Turnover)>();
        // Counting back from 6 down to 0 gives seven days, oldest first and ending today, with one
        // summary query run per day in turn.
        for (var back = 6; back >= 0; back--)
        {
            var day = today.AddDays(-back);
            var summary = await _reports.SummaryAsync(day, day, cancellationToken)
                .ConfigureAwait(false);
            week.Add((day, summary.Turnover));
        }
        // The number of items currently switched off, or zero without a SoldOut service.
        var cut = _soldOut?.Off.Count ?? 0;
        IReadOnlyList<PriceRule> rules;
        if (_happyHour is null)
        {
            rules = Array.Empty<PriceRule>();
        }
        else
        {
            var list = new List<PriceRule>();
            // Keeps only the rules that IsOnNow reports as active when the call is made.
            list.AddRange(_happyHour.Rules.Where(_happyHour.IsOnNow));
            rules = list;
        }
        return new DashboardMore(
            cut,
            messages,
            rules,
            memos,
            _backend?.Describe() ?? "главната каса",
            week);
    }

    public async Task AddMessageAsync(string text, long userId,
        CancellationToken cancellationToken = default)
    {
        // A missing store or blank text makes the call return silently. Otherwise the trimmed text
        // is stored under the current business date.
        if (_messages is null || string.IsNullOrWhiteSpace(text))
            return;
        await _messages.AddAsync(Today, text.Trim(), userId, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Without a message store, nothing is removed and a completed task is returned.
    /// </summary>
    public Task RemoveMessageAsync(Guid id,
        CancellationToken cancellationToken = default) =>
        _messages?.RemoveAsync(id, cancellationToken) ?? Task.CompletedTask;

    /// <summary>The hall plan has any number of sections; each names its
    /// own tables. Find ours wherever it lives.</summary>
    public async Task<string> TableNameAsync(Guid tableId,
        CancellationToken cancellationToken = default)
    {
        // Sections are searched one at a time with a separate table query for each, stopping at
        // the first match. If no section has the id, the result is "?".
        foreach (var section in await _masterData.GetSectionsAsync(cancellationToken)
            .ConfigureAwait(false))
        {
            var table = (await _masterData.GetTablesAsync(section.Id, cancellationToken)
                .ConfigureAwait(false)).FirstOrDefault(t => t.Id == tableId);
            if (table is not null)
                return table.Name;
        }
        return "?";
    }

    /// <summary>
    /// Treats a type of "Cash" in any letter case, or exactly "0", as cash.
    /// </summary>
    private static bool IsCash(string type) =>
        string.Equals(type, "Cash", StringComparison.OrdinalIgnoreCase) || type == "0";
}
