using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Till;

/// <summary>
/// What the floor writes and marks on a table, from its open bills, its memo, the guests' calls
/// and the kitchen. A table with no open bill (null or empty) is free.
/// </summary>
public static class FloorText
{
    /// <summary>Whose the table is: free, mine, another waiter's, or the bill already given.</summary>
    public static TableState StateOf(IReadOnlyList<OpenDocumentInfo>? bills, long userId) =>
        bills is not { Count: > 0 } ? TableState.Free
        : bills.Any(b => b.PreBillPrintedAt is not null) ? TableState.WaitingForPayment
        : bills.Any(b => b.OwnerUserId == userId) ? TableState.Mine
        : TableState.OccupiedByOther;

    /// <summary>
    /// The timer's call: the bill given and unpaid for <paramref name="billWaitMinutes"/> (0 never
    /// calls), else amber or red as <see cref="FloorTimer"/> reads the oldest bill.
    /// </summary>
    public static FloorAlert AlertOf(IReadOnlyList<OpenDocumentInfo>? bills, DateTime now,
        FloorTimerSettings timers, int billWaitMinutes)
    {
        if (bills is not { Count: > 0 }) return FloorAlert.None;
        if (billWaitMinutes > 0 && bills.Any(b => b.PreBillPrintedAt is { } given
                && now - given >= TimeSpan.FromMinutes(billWaitMinutes)))
            return FloorAlert.Bill;
        return FloorTimer.Of(bills.Min(b => b.OpenedAt), bills.Max(b => b.LastOrderAt), now, timers) switch
        {
            TimerLevel.Red => FloorAlert.Red,
            TimerLevel.Amber => FloorAlert.Amber,
            _ => FloorAlert.None,
        };
    }

    /// <summary>The pill on a busy table: its total where the user may see it, and how long it
    /// has been open ("1.250,00 · 35 мин"); null on a free table.</summary>
    public static string? BadgeOf(IReadOnlyList<OpenDocumentInfo>? bills, DateTime now, UserInfo user, bool seeOthers)
    {
        ArgumentNullException.ThrowIfNull(user);
        if (bills is not { Count: > 0 }) return null;
        var minutes = FloorTimer.Minutes(bills.Min(b => b.OpenedAt), now);
        return bills.All(b => TableAccess.MaySeeAmount(user, b.OwnerUserId, seeOthers))
            ? MoneyText.Format(bills.Aggregate(Money.Zero, (sum, b) => sum + b.Total)) + " · " + minutes
            : minutes;
    }

    /// <summary>The line under a busy table's name: its guests and the tables merged into it.</summary>
    public static string? SubCaptionOf(IReadOnlyList<OpenDocumentInfo>? bills)
    {
        if (bills is not { Count: > 0 }) return null;
        var guests = bills.Sum(b => b.Guests);
        var merged = string.Join(", ", bills.Select(b => b.MergedTables).Where(m => !string.IsNullOrWhiteSpace(m)));
        var parts = new List<string>();
        if (guests > 0) parts.Add(guests == 1 ? "1 гостин" : $"{guests} гости");
        if (merged.Length > 0) parts.Add("+ " + merged);
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    /// <summary>The line on a table's tile: the badge of a busy table, the reservation of a
    /// free one, else nothing.</summary>
    public static string TileSubtitle(IReadOnlyList<OpenDocumentInfo>? bills, TableMemo? memo, UserInfo user, bool seeOthers) =>
        bills is { Count: > 0 } ? BadgeOf(bills, DateTime.Now, user, seeOthers) ?? string.Empty
        : memo is { IsReserved: true } ? "◷ " + ReservationOf(memo)
        : string.Empty;

    /// <summary>"20:00 Петровски".</summary>
    public static string ReservationOf(TableMemo memo)
    {
        ArgumentNullException.ThrowIfNull(memo);
        return (memo.ReservedTime + " " + memo.ReservedName).Trim();
    }

    /// <summary>The guests' open calls by table, the oldest per table: a bill asked for, or the
    /// waiter. Empty where the till takes no calls.</summary>
    public static async Task<Dictionary<Guid, string>> CallsAsync(IServiceProvider services)
    {
        ArgumentNullException.ThrowIfNull(services);
        if (services.GetService<TableCalls>() is not { } calls) return [];
        return (await calls.OpenAsync().ConfigureAwait(false))
            .GroupBy(c => c.TableId)
            .ToDictionary(g => g.Key, g => g.OrderBy(c => c.At).First().WantsBill ? "Сметка!" : "Келнер!");
    }

    /// <summary>
    /// What the kitchen says about each table's bills: done wins over still cooking, and done is
    /// the alarm the waiter must not miss. Empty where there is no kitchen board.
    /// </summary>
    public static async Task<Dictionary<Guid, (string Mark, bool Alarm)>> KitchenMarksAsync(
        IServiceProvider services, IReadOnlyList<OpenDocumentInfo> open)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(open);
        var marks = new Dictionary<Guid, (string Mark, bool Alarm)>();
        var tabled = open.Where(o => o.TableId is not null).ToList();
        if (services.GetService<KitchenBoard>() is not { } board || tabled.Count == 0) return marks;
        var states = await board.StatesAsync(tabled.Select(o => o.Id).ToArray()).ConfigureAwait(false);
        foreach (var table in tabled.GroupBy(o => o.TableId!.Value))
        {
            var own = states.Where(s => table.Any(b => b.Id == s.DocumentId)).ToList();
            if (KitchenBoard.DoneText(own) is { } done) marks[table.Key] = (done, true);
            else if (KitchenBoard.WorkingText(own) is { } working) marks[table.Key] = (working, false);
        }
        return marks;
    }

    /// <summary>How big a table's name is against its smaller side, and its largest size: a name
    /// over a picture stays smaller, so the picture shows.</summary>
    public static (double Factor, double Ceiling) CaptionSize(bool onPicture) =>
        onPicture ? (0.2, 20) : (0.3, 28);
}
