using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data.Stores;
using ZalmeVex.Tests.Till.Ordering;
using ZalmeVex.Till;

namespace ZalmeVex.Tests.Till.Floor;

/// <summary>A table tapped on the floor, over the selling screens' services on a temp database.</summary>
public sealed class TableOpeningTests
{
    [Fact]
    public async Task Opening_AsksTheGuestsOfANewTable_AndTheTableFollowsItsBill()
    {
        await using var db = await TillDb.CreateAsync();
        var services = db.Services;
        var tables = new SqliteTableConfigStore(services.GetRequiredService<IDbBridge>(), new UuidV7Generator());
        var section = await tables.CreateSectionAsync("Сала");
        var table = await tables.CreateAsync(section.Id, "5", true);

        db.Dialogs.Answers.Enqueue((decimal?)3m);
        var bill = await new TableOpening(services, db.Dialogs, TillDb.Marko).OpenAsync(this, table.Id, "5");
        Assert.NotNull(bill);
        Assert.Equal((table.Id, 3), (bill.TableId, bill.Guests));

        var open = (await db.Documents.GetOpenAsync()).Where(b => b.TableId == table.Id).ToList();
        Assert.Equal(TableState.Mine, FloorText.StateOf(open, TillDb.Marko.Id));
        Assert.Equal(TableState.OccupiedByOther, FloorText.StateOf(open, TillDb.Boss.Id));

        // The same waiter gets the same bill back without a question.
        Assert.Equal(bill.Id, (await new TableOpening(services, db.Dialogs, TillDb.Marko).OpenAsync(this, table.Id, "5"))!.Id);
        // Another waiter without the owner's or a supervisor's PIN does not get in.
        db.Dialogs.Answers.Enqueue(null);
        var other = new UserInfo(2, "ana", "Ана", false, false);
        Assert.Null(await new TableOpening(services, db.Dialogs, other).OpenAsync(this, table.Id, "5"));
        Assert.Empty(db.Dialogs.Answers);
    }
}
