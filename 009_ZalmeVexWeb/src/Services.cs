using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;

namespace ZalmeVex.Web;

#region Dashboard

/// <summary>
/// What the dashboard can see of the store: <see cref="Describe"/> reports the
/// backend the page talks to.
/// </summary>
public sealed record DashboardBackend(Func<string> Describe);

#endregion

#region Period report

/// <summary>One hour-of-day bucket for the bar series.</summary>
public sealed record HourBar(int Hour, Money Total);

/// <summary>
/// The "Today, so far" picture.
/// </summary>
public sealed record DashboardToday(
    Money Turnover,
    Money? LastWeekToNow,
    int Bills,
    Money Average,
    Money Cash,
    Money Card,
    Money Discounts,
    int Voids,
    IReadOnlyList<HourBar> ByHour,
    IReadOnlyList<HourBar> ByHourLastWeek,
    int OpenTables,
    Money OnTables,
    ZalmeVex.Data.Reports.OpenBillAge? Longest,
    int KitchenWaiting,
    int KitchenOldestMinutes,
    IReadOnlyList<string> FailedSlipTables);

#endregion

#region Staff adapters

/// <summary>
/// A person clocked in, with their takings.
/// </summary>
public sealed record Working(string Name, DateTime In, DateTime? Out, Money Takings);

#endregion
