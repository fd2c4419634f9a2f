/*
 * Follows one kitchen ticket through a SQLite-backed KitchenBoard: added, listed as open under 1
 * but not 2, marked done, then cleared from the bill's states once acknowledged.
 */
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Data.Stores;

namespace ZalmeVex.Tests.CoreServices;

public class KitchenBoardTests
{
    [Fact]
    public async Task A_done_ticket_lights_the_table_until_the_waiter_opens_it()
    {
        await using var db = await ServiceDb.CreateAsync();
        var board = new KitchenBoard(new SqliteKitchenTicketStore(db.Bridge), new TestClock());
        var changes = 0;
        board.Changed += () => changes++;
        var bill = Guid.NewGuid();
        var ticket = new KitchenTicket(Guid.NewGuid(), bill, 1, 1, "Кујна", "Маса 1", "Марко", 2, null, new TestClock().Now, null,
            [new KitchenTicketLine(Guid.NewGuid(), "Пица", Quantity.One, null, false)]);

        await board.AddAsync(ticket);
        Assert.Single(await board.OpenAsync([1]));
        Assert.Empty(await board.OpenAsync([2]));
        // While cooking, the state text names the station as working.
        Assert.Equal("Се готви: Кујна", KitchenBoard.WorkingText([.. await board.StatesAsync([bill])]));

        await board.SetDoneAsync(ticket.Id, true);
        Assert.Empty(await board.OpenAsync([1]));
        Assert.Equal("Готово: Кујна", KitchenBoard.DoneText([.. await board.StatesAsync([bill])]));

        await board.AcknowledgeAsync(bill);
        Assert.Empty(await board.StatesAsync([bill]));
        // Adding, marking done and acknowledging each raise Changed once.
        Assert.Equal(3, changes);
    }
}
