using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data.Reports;

namespace ZalmeVex.Till;

/// <summary>
/// The floor's heat view: how much each table took over the last few business days, drawn as
/// warmth on the plan. The button steps through the spans it offers; 0 is the live floor.
/// </summary>
public static class FloorHeat
{
    /// <summary>The spans offered, in days; 0 shows the live floor.</summary>
    public static readonly IReadOnlyList<int> Spans = [0, 1, 7, 30];

    /// <summary>The next span after <paramref name="days"/>, back to 0 after the last.</summary>
    public static int Next(int days)
    {
        var at = Spans.ToList().IndexOf(days);
        return Spans[(at + 1) % Spans.Count];
    }

    /// <summary>The button's words for the span shown.</summary>
    public static string ButtonText(int days) => days switch
    {
        0 => "Промет по маси",
        1 => "Промет: денес",
        _ => $"Промет: {days} дена",
    };

    /// <summary>
    /// The takings of each table over the last <paramref name="days"/> business days up to
    /// today; empty for the live floor or where no reports are registered.
    /// </summary>
    public static async Task<IReadOnlyDictionary<Guid, TableTakings>> ReadAsync(IServiceProvider services, int days)
    {
        ArgumentNullException.ThrowIfNull(services);
        if (days <= 0 || services.GetService<SupervisorReports>() is not { } reports)
            return new Dictionary<Guid, TableTakings>();
        var now = services.GetService<IClock>()?.Now ?? DateTime.Now;
        var today = (services.GetService<BusinessDay>() ?? new BusinessDay(BusinessDay.DefaultStart)).DateOf(now);
        return await reports.TakingsByTableAsync(today.AddDays(1 - days), today).ConfigureAwait(false);
    }

    /// <summary>The pill on a table: what it took; null when it took nothing.</summary>
    public static string? BadgeOf(TableTakings spent) =>
        spent.Bills == 0 && spent.Total.IsZero ? null : MoneyText.Format(spent.Total);

    /// <summary>The line under a table's name: how many bills it had.</summary>
    public static string? BillsOf(TableTakings spent) => spent.Bills switch
    {
        0 => null,
        1 => "1 сметка",
        var n => $"{n} сметки",
    };

    /// <summary>How warm a table is drawn, 0 to 1: its takings against the best table's.</summary>
    public static float HeatOf(TableTakings spent, long hottest) =>
        hottest <= 0 || spent.Total.Minor <= 0 ? 0 : Math.Min(1f, (float)spent.Total.Minor / hottest);

    /// <summary>What a tap on a table tells in the heat view.</summary>
    public static string Describe(string tableName, int days, TableTakings spent)
    {
        var span = days == 1 ? "денес" : $"во последните {days} дена";
        return spent.Bills == 0 && spent.Total.IsZero
            ? $"Масата „{tableName}“ нема промет {span}."
            : $"Масата „{tableName}“ {span}: {BillsOf(spent) ?? "0 сметки"}, {MoneyText.Format(spent.Total)} ден.";
    }
}
