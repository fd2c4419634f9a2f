/*
 * Tests closing the till's day and a waiter's shift on a TillDb database. A Z is refused while a
 * bill is open and then closes the day, and a bill paid after a Z still lists among today's closed
 * bills. A day left without a Z is warned at login until a late Z, and a shift close stores the
 * expected cash against a count. Answers queued on till.Dialogs are taken by the flows in order.
 * LoginKeyReader, at the end, tells a card reader's fast key burst from typing by key times.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data.Stores;
using ZalmeVex.Tests.CoreServices;
using ZalmeVex.Till;

namespace ZalmeVex.Tests.Till.Ordering;

public sealed class DayTests
{
    [Fact]
    public async Task Z_is_refused_while_a_bill_is_open_then_closes_the_day_through_the_device()
    {
        await using var till = await TillDb.CreateAsync();
        var order = new OrderController(till.Sales, till.Services, TillDb.Marko, await till.Sales.OpenQuickBillAsync(TillDb.Marko.Id));
        await order.AddAsync(TillDb.Product(101, "Еспресо", 80m), 1m);
        var dayEnd = new DayEnd(till.Services, till.Dialogs);

        // The espresso bill is still open, so the Z is refused with a message about open bills.
        var refused = await dayEnd.ZAsync(this, TillDb.Boss);
        Assert.False(refused.Closed);
        Assert.Contains("отворени", refused.Message);

        // The cash payment is composed for exactly the total and queued as the answer PayAsync
        // reads.
        till.Dialogs.Answers.Enqueue(PaymentRules.Compose(PaymentType.Cash, order.Total, "", true, true, out _));
        Assert.True(await order.PayAsync(this));
        var x = await dayEnd.XAsync();
        Assert.True(x.Success);
        // X succeeds and totals the single 80 espresso.
        Assert.Equal(Money.FromDecimal(80m), x.Total);

        till.Dialogs.Answers.Enqueue(true);
        var z = await dayEnd.ZAsync(this, TillDb.Boss);
        Assert.True(z.Closed, z.Message);
        // The first Z on a fresh database is number 1.
        Assert.Equal(1, z.Report!.Number);
        Assert.True(await till.Documents.IsDayClosedAsync(order.Document.BusinessDate));
    }

    [Fact]
    public async Task A_bill_paid_after_the_Z_is_listed_among_todays_closed_bills()
    {
        await using var till = await TillDb.CreateAsync();
        till.Dialogs.Answers.Enqueue(true);
        Assert.True((await new DayEnd(till.Services, till.Dialogs).ZAsync(this, TillDb.Boss)).Closed);
        var order = new OrderController(till.Sales, till.Services, TillDb.Marko, await till.Sales.OpenQuickBillAsync(TillDb.Marko.Id));
        await order.AddAsync(TillDb.Product(101, "Еспресо", 80m), 1m);
        till.Dialogs.Answers.Enqueue(PaymentRules.Compose(PaymentType.Cash, order.Total, "", true, true, out _));
        Assert.True(await order.PayAsync(this));

        var voiding = new ClosedBillVoiding(till.Services, till.Dialogs, TillDb.Boss);
        var today = await voiding.TodayAsync();
        // Over today alone, BetweenAsync returns the bill paid after the Z.
        Assert.Equal(order.Document.Id, Assert.Single(await voiding.BetweenAsync(today, today)).Id);
    }

    [Fact]
    public async Task A_day_left_without_its_Z_is_warned_at_login_until_a_late_Z_closes_it()
    {
        await using var till = await TillDb.CreateAsync();
        var order = new OrderController(till.Sales, till.Services, TillDb.Marko, await till.Sales.OpenQuickBillAsync(TillDb.Marko.Id));
        await order.AddAsync(TillDb.Product(101, "Еспресо", 80m), 1m);
        till.Dialogs.Answers.Enqueue(PaymentRules.Compose(PaymentType.Cash, order.Total, "", true, true, out _));
        Assert.True(await order.PayAsync(this));
        var clock = (TestClock)till.Services.GetRequiredService<IClock>();
        // Moving the shared test clock a day forward leaves yesterday's sales without a Z, and
        // ClosureCheck reads that same clock.
        clock.Now = clock.Now.AddDays(1);
        var closures = new ClosureCheck(till.Services.GetRequiredService<IDbBridge>(), new BusinessDay(BusinessDay.DefaultStart), clock);

        Assert.Contains("Z", await LoginRules.WarningAsync(closures, null, null));

        till.Dialogs.Answers.Enqueue(true);
        Assert.True((await new DayEnd(till.Services, till.Dialogs).ZAsync(this, TillDb.Boss)).Closed);
        // After the late Z, the warning is gone.
        Assert.Null(await LoginRules.WarningAsync(closures, null, null));
    }

    [Fact]
    public async Task A_shift_is_closed_with_a_cash_count_against_the_cash_taken()
    {
        await using var till = await TillDb.CreateAsync();
        var order = new OrderController(till.Sales, till.Services, TillDb.Marko, await till.Sales.OpenQuickBillAsync(TillDb.Marko.Id));
        await order.AddAsync(TillDb.Product(301, "Пица", 450m), 1m);
        // 500 is handed for the 450 pizza; the cash taken stays 450 (45000 minor), so change is
        // not counted.
        till.Dialogs.Answers.Enqueue(PaymentRules.Compose(PaymentType.Cash, order.Total, "500", true, true, out _));
        Assert.True(await order.PayAsync(this));

        till.Dialogs.Answers.Enqueue("close");
        var left = await ShiftClosing.RunAsync(this, till.Services, till.Dialogs, TillDb.Marko,
            _ => Task.FromResult(new CashCountAnswer(Money.FromDecimal(400m), new Dictionary<int, int> { [200] = 2 })));

        Assert.True(left);
        var row = (await till.Services.GetRequiredService<IDbBridge>().QueryAsync(
            "SELECT expected_minor, counted_minor FROM shift_cash_count;")).Rows.Single();
        Assert.Equal(45000, row.GetInt64("expected_minor"));
        Assert.Equal(40000, row.GetInt64("counted_minor"));
        Assert.Contains(till.Dialogs.Told, t => t.Contains("Недостасуваат"));
    }

    [Fact]
    public void A_key_card_is_a_fast_burst_and_typing_is_not()
    {
        var reader = new LoginKeyReader();
        string? code = null;
        // Keys 10 ms apart ending with Enter form a burst; the code comes back upper-cased.
        foreach (var (c, i) in "ab12cd34\r".Select((c, i) => (c, i)))
            code = reader.Feed(c, 1000 + i * 10) ?? code;
        Assert.Equal("AB12CD34", code);

        // Keys 400 ms apart are typing, so every Feed returns null, the Enter included.
        foreach (var (c, i) in "123456\r".Select((c, i) => (c, i)))
            Assert.Null(reader.Feed(c, 5000 + i * 400));

        foreach (var (c, i) in "KEY9876".Select((c, i) => (c, i)))
            reader.Feed(c, 9000 + i * 5);
        // Seven keys 5 ms apart end at 9030. At 9040 the burst is still running and Flush returns
        // nothing; by 9500 the pause has ended it and Flush returns the code.
        Assert.True(reader.InBurst(9040));
        Assert.Null(reader.Flush(9040));
        Assert.Equal("KEY9876", reader.Flush(9500));
    }
}
