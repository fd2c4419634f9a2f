using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Till;

/// <summary>The shift's takings on screen, by way of paying.</summary>
public sealed record TakingsView(string Title, string Since, IReadOnlyList<TakingsRow> Rows);

/// <summary>One row of <see cref="TakingsView"/>: what, how many bills, how much.</summary>
public sealed record TakingsRow(string What, string Count, string Amount, bool Muted = false, bool Bold = false);

/// <summary>
/// The end of a waiter's shift: the takings since the shift began and, on closing, the cash
/// counted against the cash taken, kept as the shift's cash count.
/// </summary>
public static class ShiftClosing
{
    /// <summary>The notes and coins counted, in denars, the largest first.</summary>
    public static IReadOnlyList<int> Denominations { get; } = [5000, 2000, 1000, 500, 200, 100, 50, 10, 5, 2, 1];

    /// <summary>The user's takings since the shift began.</summary>
    public static async Task<TakingsView> TakingsAsync(IServiceProvider services, UserInfo user)
    {
        var takings = await ShiftTakingsAsync(services, user).ConfigureAwait(false);
        return new TakingsView($"Промет — {user.DisplayName}", $"од {takings.Since:dd.MM.yyyy HH:mm} до {takings.Until:HH:mm}",
        [
            Row("Готовина", null, takings.Cash),
            Row("Картичка", null, takings.Card),
            Row("Фактура", null, takings.Invoice),
            Row("Вкупно наплатено", takings.Bills, takings.Total, bold: true),
            Row("Отворени сметки", takings.OpenBills, takings.OpenTotal, muted: true),
        ]);
    }

    /// <summary>
    /// Logging out: just leave, or close the shift with a cash count. True when the user leaves.
    /// </summary>
    public static async Task<bool> RunAsync(object owner, IServiceProvider services, ITillDialogs dialogs, UserInfo user,
        Func<string, Task<CashCountAnswer>> count)
    {
        var choice = await dialogs.ChooseAsync(owner, user.DisplayName,
        [
            new DialogChoice("Одјава", "logout", Emphasis.Normal, true),
            new DialogChoice("Затвори смена", "close", Emphasis.Normal, true),
            new DialogChoice("Назад", "back", Emphasis.Normal, true),
        ]);
        if (choice == "logout") return true;
        if (choice != "close") return false;

        var takings = await ShiftTakingsAsync(services, user);
        if (takings.OpenBills > 0
            && !await dialogs.AskAsync(owner, $"Имате {takings.OpenBills} отворени сметки ({MoneyText.Format(takings.OpenTotal)}). Сепак да се затвори смената?",
                "Затвори"))
            return false;
        var counted = await count($"Готовина во касата — {user.DisplayName}");
        if (counted is null) return false;
        var clock = services.GetRequiredService<IClock>();
        var day = await services.GetRequiredService<TradingDay>().TodayAsync();
        var cashCount = new ShiftCashCount(services.GetRequiredService<IIdGenerator>().NewId(), user.Id, day, takings.Since,
            clock.Now, takings.Cash, counted.Counted, counted.Notes);
        await services.GetRequiredService<IShiftStore>().SaveCountAsync(cashCount);
        await dialogs.InformAsync(owner, $"Очекувано {MoneyText.Format(cashCount.Expected)}, избројано {MoneyText.Format(cashCount.Counted)}.\n"
            + (cashCount.Difference.IsZero ? "Касата е точна." : cashCount.Difference.IsNegative
                ? $"Недостасуваат {MoneyText.Format(-cashCount.Difference)}." : $"Вишок {MoneyText.Format(cashCount.Difference)}."))
            .ConfigureAwait(false);
        return true;
    }

    private static async Task<ShiftTakings> ShiftTakingsAsync(IServiceProvider services, UserInfo user)
    {
        var clock = services.GetRequiredService<IClock>();
        var businessDay = services.GetRequiredService<BusinessDay>();
        var now = clock.Now;
        var day = businessDay.DateOf(now);
        var shifts = services.GetRequiredService<IShiftStore>();
        var since = await shifts.ShiftStartAsync(user.Id, day, businessDay.RangeOf(day).From).ConfigureAwait(false);
        return await shifts.TakingsAsync(user.Id, since, now).ConfigureAwait(false);
    }

    private static TakingsRow Row(string what, int? bills, Money amount, bool muted = false, bool bold = false) =>
        new(what, bills?.ToString() ?? string.Empty, MoneyText.Format(amount), muted, bold);
}
