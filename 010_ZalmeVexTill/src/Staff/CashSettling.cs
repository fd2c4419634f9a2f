using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data.Reports;
using ZalmeVex.Printing;

namespace ZalmeVex.Till;

/// <summary>One waiter on the settlement list: their day, and whether they are settled already.</summary>
public sealed record SettlementRow(UserTotal Waiter, string State, bool IsOff);

/// <summary>
/// The end-of-day cash settlement of the waiters: what each should hold, the counted cash
/// against it, settling (by a supervisor), cancelling a settlement and printing it.
/// </summary>
public sealed class CashSettling(IServiceProvider services, ITillDialogs dialogs, UserInfo user)
{
    private readonly CashSettlementService _settlements = services.GetRequiredService<CashSettlementService>();

    private DateOnly Day { get; set; } = services.GetRequiredService<BusinessDay>().DateOf(services.GetRequiredService<IClock>().Now);

    /// <summary>The business day settled.</summary>
    public string DayText => $"Работен ден {Day:dd.MM.yyyy}";

    /// <summary>The waiters who sold today, each with whether they are settled.</summary>
    public async Task<IReadOnlyList<SettlementRow>> WaitersAsync()
    {
        var day = Day = await services.GetRequiredService<TradingDay>().TodayAsync().ConfigureAwait(false);
        var rows = new List<SettlementRow>();
        foreach (var waiter in await _settlements.WaitersAsync(day).ConfigureAwait(false))
        {
            var settled = await _settlements.GetAsync(waiter.UserId, day).ConfigureAwait(false);
            rows.Add(new SettlementRow(waiter, settled is { } s ? $"Раздолжен ({Signed(s.Difference)})" : "Не е раздолжен",
                settled is not null));
        }
        return rows;
    }

    /// <summary>What the waiter should hold, and their settlement if they have one.</summary>
    public async Task<(CashExpectation Expected, CashSettlement? Existing)> ChooseAsync(long userId) =>
        (await _settlements.ExpectedAsync(userId, Day).ConfigureAwait(false),
         await _settlements.GetAsync(userId, Day).ConfigureAwait(false));

    /// <summary>The expectation in words.</summary>
    public static string Summary(CashExpectation expected) =>
        $"{expected.Name}: {expected.Bills} сметки, продадено {MoneyText.Format(expected.Sold)}, готовина {MoneyText.Format(expected.Cash)}"
        + (expected.DrawerMovements.IsZero ? string.Empty : $", во/од касата {Signed(expected.DrawerMovements)}")
        + $" — треба да има {MoneyText.Format(expected.ExpectedCash)}.";

    /// <summary>The counted cash against the expectation (and its sign: short below zero); null until both are there.</summary>
    public static (string Text, int Sign)? Difference(CashExpectation? expected, string? counted)
    {
        if (expected is not { } e || !PaymentRules.TryParse(counted, out var amount)) return null;
        var difference = Money.FromDecimal(amount) - e.ExpectedCash;
        var sign = Math.Sign(difference.Minor);
        return (sign switch
        {
            0 => "Точно.",
            < 0 => $"Недостасуваат {MoneyText.Format(-difference)}.",
            _ => $"Вишок {MoneyText.Format(difference)}.",
        }, sign);
    }

    /// <summary>Settles the waiter with the counted cash; a supervisor signs it. True when kept.</summary>
    public async Task<bool> SettleAsync(object owner, CashExpectation expected, string? counted)
    {
        if (!PaymentRules.TryParse(counted, out var amount))
        {
            await dialogs.InformAsync(owner, "Внесете ја избројаната готовина.").ConfigureAwait(false);
            return false;
        }
        if (await SupervisorAsync(owner, "Раздолжување") is not { } supervisor) return false;
        var settled = await _settlements.SettleAsync(expected, Money.FromDecimal(amount), supervisor.Id);
        dialogs.Toast(owner, $"{settled.Name} е раздолжен.");
        return true;
    }

    /// <summary>Cancels a settlement (to count again); a supervisor allows it. True when cancelled.</summary>
    public async Task<bool> CancelAsync(object owner, CashSettlement settled)
    {
        if (!await dialogs.AskAsync(owner, $"Да се откаже раздолжувањето на {settled.Name}?", "Откажи раздолжување", true))
            return false;
        if (await SupervisorAsync(owner, "Откажи раздолжување").ConfigureAwait(false) is not { } supervisor) return false;
        await _settlements.CancelAsync(settled.Id, supervisor.Id).ConfigureAwait(false);
        return true;
    }

    /// <summary>Prints the settlement on the slip printer.</summary>
    public async Task PrintAsync(object owner, CashSettlement settled)
    {
        var slip = new SlipDocument { Title = "Раздолжување" };
        slip.Heading("РАЗДОЛЖУВАЊЕ").Centre(settled.Name).Centre($"{settled.BusinessDate:dd.MM.yyyy}").Blank()
            .Add($"Очекувано: {MoneyText.Format(settled.Expected)}")
            .Add($"Избројано: {MoneyText.Format(settled.Counted)}")
            .Add($"Разлика:   {Signed(settled.Difference)}").Blank()
            .Add($"Раздолжил: {user.DisplayName}, {settled.CreatedAt:dd.MM.yyyy HH:mm}");
        // Stays on the caller's thread, where a failure is said.
        var printed = await services.GetRequiredService<SlipService>().PrintAsync(slip);
        if (!printed.Success) await dialogs.InformAsync(owner, "Не е испечатено: " + printed.Message).ConfigureAwait(false);
    }

    private async Task<UserInfo?> SupervisorAsync(object owner, string title) =>
        user.IsSupervisor ? user : await dialogs.SupervisorAsync(owner, title).ConfigureAwait(false);

    private static string Signed(Money amount) => (amount.IsNegative ? "-" : amount.IsZero ? string.Empty : "+") + MoneyText.Format(amount.IsNegative ? -amount : amount);
}
