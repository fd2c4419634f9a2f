/*
 * Exercises SalesService against a freshly migrated SQLite file. Each test builds the service and
 * its SqliteDocumentStore over one ServiceDb, then drives a bill through opening, adding, sending,
 * cancelling or handing over. It then reads the bill back through the service or the store to
 * check what was saved. The store and the service share one TestClock, and an optional product
 * gate can refuse a product before anything is written.
 */
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Licensing;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data.Stores;

namespace ZalmeVex.Tests.CoreServices;

public class SalesServiceTests
{
    /// <summary>
    /// The one product every test uses, at unit price 8000; two of it give the 16000 totals
    /// asserted below.
    /// </summary>
    private static readonly ProductInfo Espresso = new(101, "101", "Еспресо", "Еспресо", 1, "ком",
        new Money(8000), new Percent(1800), VatGroup.A, true, "", Quantity.Zero);

    /// <summary>
    /// Builds a SalesService over a document store on the given database, both on the same clock.
    /// The store is returned as well, so tests can read or write documents directly.
    /// </summary>
    private static (SalesService Sales, SqliteDocumentStore Documents) Build(ServiceDb db, TestClock clock, IProductGate? gate = null)
    {
        var documents = new SqliteDocumentStore(db.Bridge, new UuidV7Generator(), clock: clock);
        return (new SalesService(documents, clock, new UuidV7Generator(), new BusinessDay(BusinessDay.DefaultStart),
            Guid.NewGuid(), gate: gate), documents);
    }

    [Fact]
    public async Task A_table_bill_takes_products_and_sends_them_as_a_round()
    {
        await using var db = await ServiceDb.CreateAsync();
        var (sales, _) = Build(db, new TestClock());
        var table = Guid.NewGuid();

        var bill = await sales.OpenBillAsync(1, table, "Маса 1");
        await sales.AddProductAsync(bill, Espresso, Quantity.One, 1);
        await sales.AddProductAsync(bill, Espresso, Quantity.One, 1);
        // Both adds are merged into a single line of quantity 2. Confirming sends that line as the
        // first round, so the call returns round number 1.
        Assert.Equal(1, await sales.ConfirmRoundAsync(bill, 1));

        // The same table opens the same bill: one line of two, sent in round 1.
        var again = await sales.OpenBillAsync(2, table, "Маса 1");
        // Opening by the same table id finds the existing open bill instead of making a new one.
        var line = Assert.Single(again.ActiveLines);
        Assert.Equal(bill.Id, again.Id);
        Assert.Equal(Quantity.FromDecimal(2), line.Quantity);
        Assert.Equal(1, line.Round);
        // 2 × 8000 = 16000.
        Assert.Equal(new Money(16000), again.Total);
        // A sent line no longer takes a quantity change, and with no unsent lines there is no
        // round to confirm, so both calls throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() => sales.SetQuantityAsync(again, line.Id, Quantity.One));
        await Assert.ThrowsAsync<InvalidOperationException>(() => sales.ConfirmRoundAsync(again, 1));
    }

    [Fact]
    public async Task A_bill_with_a_sent_line_is_not_cancelled_until_the_line_is()
    {
        await using var db = await ServiceDb.CreateAsync();
        var (sales, documents) = Build(db, new TestClock());
        var bill = await sales.OpenBillAsync(1, Guid.NewGuid(), "Маса 2");
        var line = await sales.AddProductAsync(bill, Espresso, Quantity.One, 1);
        await sales.ConfirmRoundAsync(bill, 1);

        // Cancelling the whole bill is refused while a sent line is still active. Once that line
        // is cancelled with a reason, nothing live is left and the conditional cancel succeeds.
        await Assert.ThrowsAsync<InvalidOperationException>(() => sales.CancelAsync(bill, 1));
        await sales.CancelLineAsync(bill, line.Id, 9, "грешка");
        Assert.True(await sales.CancelIfAllLinesCancelledAsync(bill, 1));
        Assert.Equal(DocumentStatus.Cancelled, (await documents.GetAsync(bill.Id))!.Status);
    }

    [Fact]
    public async Task A_gate_refuses_the_product_and_the_bill_stays_as_it_was()
    {
        await using var db = await ServiceDb.CreateAsync();
        var (sales, _) = Build(db, new TestClock(), new ProductGates(new RefuseAll()));
        var bill = await sales.OpenQuickBillAsync(1);

        // The gate's reason string becomes the exception message. The bill read back is empty, so
        // the refusal happens before any line is stored.
        var refusal = await Assert.ThrowsAsync<InvalidOperationException>(() => sales.AddProductAsync(bill, Espresso, Quantity.One, 1));
        Assert.Equal("нема", refusal.Message);
        Assert.True((await sales.GetRequiredAsync(bill.Id)).IsEmpty);
    }

    [Fact]
    public async Task A_table_handed_over_belongs_to_the_new_waiter()
    {
        await using var db = await ServiceDb.CreateAsync();
        var (sales, _) = Build(db, new TestClock());
        var table = Guid.NewGuid();
        var bill = await sales.OpenBillAsync(1, table, "Маса 3");
        await sales.SetGuestsAsync(bill, 3);

        // Hands the table to user 2; the bill's owner must change while the guest count set before
        // the handover stays.
        await sales.TransferTableAsync(table, 2, 9);

        var moved = await sales.GetRequiredAsync(bill.Id);
        Assert.Equal(2, moved.OwnerUserId);
        Assert.Equal(3, moved.Guests);
    }

    [Fact]
    public async Task A_table_made_for_the_bill_stays_while_a_part_of_the_bill_is_open_on_it()
    {
        await using var db = await ServiceDb.CreateAsync();
        var (sales, documents) = Build(db, new TestClock());
        var tables = new SqliteTableConfigStore(db.Bridge, new UuidV7Generator());
        var section = await tables.CreateSectionAsync("Тераса");
        // A table created with isFixed: false; the test checks when it disappears from the
        // section's list.
        var table = await tables.CreateAsync(section.Id, "Т1", isFixed: false);
        var bill = await sales.OpenBillAsync(1, table.Id, table.Name);
        // A second open document split from the bill and sitting on the same table, inserted
        // straight into the store as the other part of a divided bill.
        var part = new Document
        {
            Id = Guid.NewGuid(), BusinessDate = bill.BusinessDate, OwnerUserId = 1, TableId = table.Id,
            TableName = table.Name, SplitFromDocumentId = bill.Id, OpenedAt = bill.OpenedAt, Version = 1,
        };
        await documents.InsertAsync(part);

        // With the split part still open, the table stays listed; only cancelling the last open
        // document on it removes the table.
        await sales.CancelAsync(bill, 1);
        Assert.Contains(await new SqliteMasterDataStore(db.Bridge).GetTablesAsync(section.Id), t => t.Id == table.Id);
        await sales.CancelAsync(part, 1);
        Assert.DoesNotContain(await new SqliteMasterDataStore(db.Bridge).GetTablesAsync(section.Id), t => t.Id == table.Id);
    }

    [Fact]
    public async Task Modifiers_price_and_name_the_line()
    {
        await using var db = await ServiceDb.CreateAsync();
        var (sales, _) = Build(db, new TestClock());
        var big = new ModifierOption(3, "Голема", new Money(2000), null, 1);
        var milk = new ModifierOption(11, "Млеко", new Money(500), null, 1);
        var bill = await sales.OpenQuickBillAsync(1);

        // The size option (2000) and the extra (500) are added to the base 8000, giving 10500 per
        // unit and 21000 for two. The size goes in parentheses after the name, extras with a
        // leading plus, and the free text becomes the line comment.
        await sales.AddWithModifiersAsync(bill, Espresso, new ModifierChoice(big, [milk], "топло"), Quantity.FromDecimal(2), 1);

        var line = Assert.Single((await sales.GetRequiredAsync(bill.Id)).ActiveLines);
        Assert.Equal("Еспресо (Голема, + Млеко)", line.Name);
        Assert.Equal(new Money(10500), line.UnitPrice);
        Assert.Equal("топло", line.Comment);
        Assert.Equal(new Money(21000), line.Total);
    }

    /// <summary>
    /// A gate that refuses every product with the same reason.
    /// </summary>
    private sealed class RefuseAll : IProductGate
    {
        public string? WhyNot(long productId) => "нема";
    }
}
