/*
 * Runs the ordering flow through OrderController end to end, against the temp database and the
 * stub fiscal device from TillDb. It covers rounds, splitting by lines and by guests, payment,
 * refusals from the fiscal device, leaving a bill and voiding a closed bill. Every question the
 * controller asks is answered in advance by queueing a value on ScriptedDialogs, in the order the
 * questions come. The pure PaymentRules and QuantityRules helpers are checked directly. A retail
 * counter test covers parked receipts and barcode lookup.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;

namespace ZalmeVex.Tests.Till.Ordering;

public sealed class OrderingTests
{
    /// <summary>
    /// Both products come from TillDb.Product, so their prices are exact (80 and 450) and the
    /// totals below can be worked out by hand.
    /// </summary>
    private static readonly ProductInfo Espresso = TillDb.Product(101, "Еспресо", 80m);
    private static readonly ProductInfo Pizza = TillDb.Product(301, "Пица", 450m);

    [Fact]
    public async Task A_table_bill_gets_a_round_is_split_and_both_parts_are_paid_with_fiscal_receipts()
    {
        await using var till = await TillDb.CreateAsync();
        var bill = await till.Sales.OpenBillAsync(TillDb.Marko.Id, Guid.NewGuid(), "Маса 4");
        var order = new OrderController(till.Sales, till.Services, TillDb.Marko, bill);

        await order.AddAsync(Espresso, 2m);
        await order.AddAsync(Pizza, 1m);
        Assert.True(order.HasPendingRound);
        // No stations are set up in this database, so the round's slip is written to the till's
        // slip file.
        var slip = await order.ConfirmRoundAsync();
        Assert.True(slip.Success, slip.Message);
        Assert.False(order.HasPendingRound);
        Assert.Contains("Пица", await File.ReadAllTextAsync(till.SlipFile));

        // The pizza goes to a part of its own; the espressos stay.
        var pizzaLine = order.Lines().Single(l => l.Name == "Пица");
        // The split dialog answers with a map from line id to the quantity to move. Here the
        // single pizza moves to a new part.
        till.Dialogs.Answers.Enqueue(new Dictionary<Guid, decimal> { [pizzaLine.Id] = 1m });
        var part = await order.SplitAsync(this);
        Assert.NotNull(part);
        // The two espressos stay on the bill: 2 × 80 = 160.
        Assert.Equal(160m, order.Total);
        Assert.Equal(2, (await order.PartsAsync()).Count);

        // Cash: 200 handed over for 160 gives 40 back, on a fiscal receipt.
        till.Dialogs.Answers.Enqueue(PaymentRules.Compose(PaymentType.Cash, order.Total, "200", true, true, out _));
        Assert.True(await order.PayAsync(this));
        Assert.Equal(DocumentStatus.Closed, order.Document.Status);
        Assert.Equal(Money.FromDecimal(40m), Assert.Single(order.Document.Payments).Change);
        // The fiscal device is given the full 200 handed over, while the change of 40 is kept on
        // the document's payment.
        Assert.Equal(Money.FromDecimal(200m), Assert.Single(till.Device.Printed).Payments.Single().Amount);

        // The pizza's part comes next and is paid by card.
        Assert.True(await order.NextPartAsync());
        Assert.Equal(part!.Id, order.Document.Id);
        Assert.Equal(450m, order.Total);
        till.Dialogs.Answers.Enqueue(PaymentRules.Compose(PaymentType.Card, order.Total, "", true, true, out _));
        Assert.True(await order.PayAsync(this));
        Assert.Equal(2, till.Device.Printed.Count);
        Assert.Equal(PaymentType.Card, till.Device.Printed[1].Payments.Single().Type);
        // Both parts are closed, so no open document remains.
        Assert.Empty(await till.Documents.GetOpenAsync());
    }

    [Fact]
    public async Task Split_by_guests_gives_each_guest_a_part_of_their_own()
    {
        await using var till = await TillDb.CreateAsync();
        var bill = await till.Sales.OpenBillAsync(TillDb.Marko.Id, Guid.NewGuid(), "Маса 7");
        await till.Sales.SetGuestsAsync(bill, 2);
        var order = new OrderController(till.Sales, till.Services, TillDb.Marko, bill);
        await order.AddAsync(Espresso, 2m);
        await order.AddAsync(Pizza, 1m);
        await order.ConfirmRoundAsync();
        var espresso = order.Lines().Single(l => l.Name == "Еспресо").Id;
        var pizza = order.Lines().Single(l => l.Name == "Пица").Id;
        // The first answer picks the guests mode from the split choices. The second gives one line
        // map per guest.
        till.Dialogs.Answers.Enqueue("guests");
        till.Dialogs.Answers.Enqueue(new List<IReadOnlyDictionary<Guid, decimal>>
        {
            new Dictionary<Guid, decimal> { [espresso] = 1m },
            new Dictionary<Guid, decimal> { [pizza] = 1m, [espresso] = 1m },
        });

        Assert.NotNull(await order.SplitAsync(this));

        // Nothing stayed on the first bill, so it went: the table holds the two guests' parts.
        var parts = await till.Documents.GetOpenAsync();
        // The first guest has one espresso (80). The second has the pizza and one espresso (450 +
        // 80 = 530). Both espressos have moved, so the original bill is empty and is removed.
        Assert.Equal([80m, 530m], parts.Select(p => p.Total.Amount).Order());
        Assert.DoesNotContain(parts, p => p.Id == bill.Id);
    }

    [Fact]
    public async Task A_bill_the_fiscal_device_refuses_stays_open_and_unpaid()
    {
        await using var till = await TillDb.CreateAsync();
        var order = new OrderController(till.Sales, till.Services, TillDb.Marko, await till.Sales.OpenQuickBillAsync(TillDb.Marko.Id));
        await order.AddAsync(Espresso, 1m);
        // The stub fails the next print with this code and message, which the controller is
        // expected to pass on to the cashier.
        till.Device.NextFailure = FiscalPrintResult.Failed("PAPER", "Нема хартија");
        till.Dialogs.Answers.Enqueue(PaymentRules.Compose(PaymentType.Cash, order.Total, "", true, true, out _));

        Assert.False(await order.PayAsync(this));

        var stored = await till.Documents.GetAsync(order.Document.Id);
        // The bill is reread from the store, so the assertions show that nothing was saved as paid
        // after the refusal.
        Assert.Equal(DocumentStatus.Open, stored!.Status);
        Assert.Empty(stored.Payments);
        Assert.Contains(till.Dialogs.Told, t => t.Contains("Нема хартија"));
    }

    [Fact]
    public async Task A_non_fiscal_bill_prints_its_bill_slip()
    {
        await using var till = await TillDb.CreateAsync();
        var order = new OrderController(till.Sales, till.Services, TillDb.Marko, await till.Sales.OpenQuickBillAsync(TillDb.Marko.Id));
        await order.AddAsync(Espresso, 1m);
        // A fourth argument of false makes the receipt non-fiscal, so only the bill slip prints.
        till.Dialogs.Answers.Enqueue(PaymentRules.Compose(PaymentType.Cash, order.Total, "", false, true, out _));

        Assert.True(await order.PayAsync(this));

        Assert.Empty(till.Device.Printed);
        // The slip heading carries the bill number padded to three digits.
        Assert.Contains($"Сметка #{order.Document.Number:000}", await File.ReadAllTextAsync(till.SlipFile));
    }

    [Fact]
    public async Task Leaving_an_empty_bill_drops_it()
    {
        await using var till = await TillDb.CreateAsync();
        var order = new OrderController(till.Sales, till.Services, TillDb.Marko, await till.Sales.OpenQuickBillAsync(TillDb.Marko.Id));
        await order.AddAsync(Espresso, 1m);
        // Removing the only line leaves the bill empty, and leaving an empty bill deletes it
        // rather than keeping it open.
        await order.RemoveAsync(order.Lines().Single().Id);
        await order.LeaveAsync(this);
        Assert.Empty(await till.Documents.GetOpenAsync());
    }

    [Fact]
    public async Task A_closed_fiscal_bill_is_voided_once_on_the_fiscal_device()
    {
        await using var till = await TillDb.CreateAsync();
        var order = new OrderController(till.Sales, till.Services, TillDb.Marko, await till.Sales.OpenQuickBillAsync(TillDb.Marko.Id));
        await order.AddAsync(Pizza, 2m);
        till.Dialogs.Answers.Enqueue(PaymentRules.Compose(PaymentType.Card, order.Total, "", true, true, out _));
        Assert.True(await order.PayAsync(this));

        // Voiding runs as TillDb.Boss, not as the cashier who took the payment.
        var voiding = new ClosedBillVoiding(till.Services, till.Dialogs, TillDb.Boss);
        var today = await voiding.TodayAsync();
        var bill = Assert.Single(await voiding.BetweenAsync(today, today));
        // MayVoid gates the action, and it turns false once the bill has been voided, so a bill
        // can be voided only once.
        Assert.True(ClosedBillVoiding.MayVoid(bill));
        // This is the confirmation answer for the void.
        till.Dialogs.Answers.Enqueue(true);
        Assert.True(await voiding.VoidAsync(this, bill));

        // Index 0 is the sale's receipt and index 1 is the void receipt. Its amount is the whole
        // sale: 2 × 450 = 900.
        Assert.True(till.Device.Printed[1].IsVoid);
        Assert.Equal(Money.FromDecimal(900m), till.Device.Printed[1].Payments.Single().Amount);
        var bills = await voiding.BetweenAsync(today, today);
        var voided = bills.Single(b => b.Id == bill.Id);
        Assert.NotNull(voided.VoidedByNumber);
        Assert.False(ClosedBillVoiding.MayVoid(voided));
        // The void is stored as a document of its own, of kind Void, alongside the bill it
        // cancels.
        Assert.Contains(bills, b => b.Kind == DocumentKind.Void);
    }

    [Fact]
    public void Payment_rules_round_cash_give_change_and_split_a_card_part()
    {
        // With rounding on, 159.6 is collected as 160. With rounding off, the amount stays as it
        // is.
        Assert.Equal(160m, PaymentRules.ToCollect(159.6m, true));
        Assert.Equal(159.6m, PaymentRules.ToCollect(159.6m, false));
        // Cash gives back 200 − 160 = 40 after rounding. Card gives no change.
        Assert.Equal(40m, PaymentRules.Change(PaymentType.Cash, 159.6m, 200m, true));
        Assert.Equal(0m, PaymentRules.Change(PaymentType.Card, 159.6m, 200m, true));

        // Handing over 100 for 160 cannot cover the total, so Compose returns null and fills in
        // the failure text.
        Assert.Null(PaymentRules.Compose(PaymentType.Cash, 160m, "100", true, true, out var failure));
        Assert.NotEmpty(failure);

        // The total is 1000 and the card part is 300. The card payment comes first, then cash for
        // the remaining 700. Cash handed over is 1000, so the change is 1000 − 700 = 300.
        var split = PaymentRules.ComposeSplit(1000m, 300m, "1000", true, true, out _);
        Assert.NotNull(split);
        Assert.Equal([PaymentType.Card, PaymentType.Cash], split!.Payments.Select(p => p.Type));
        Assert.Equal(Money.FromDecimal(700m), split.Payments[1].Amount);
        Assert.Equal(Money.FromDecimal(300m), split.Payments[1].Change);
        // When the card part equals the whole total, ComposeSplit returns null.
        Assert.Null(PaymentRules.ComposeSplit(1000m, 1000m, "", true, true, out _));
    }

    [Fact]
    public void Quantities_are_read_with_a_comma_and_zero_only_when_setting()
    {
        // The comma is read as the decimal separator, so "1,5" becomes 1.5.
        Assert.True(QuantityRules.TryRead("1,5", false, out var value, out _));
        Assert.Equal(1.5m, value);
        // A zero quantity is refused when adding a line and allowed only when the second argument
        // marks a setting.
        Assert.False(QuantityRules.TryRead("0", false, out _, out var problem));
        Assert.NotEmpty(problem);
        Assert.True(QuantityRules.TryRead("0", true, out _, out _));
        // Four decimal places are refused even when setting a quantity.
        Assert.False(QuantityRules.TryRead("1,2345", true, out _, out _));
        Assert.Equal("1,5", QuantityRules.Format(1.5m));
    }
}

public sealed class RetailTests
{
    [Fact]
    public async Task A_retail_sale_by_barcode_with_a_quantity_is_parked_beside_another_and_paid()
    {
        await using var till = await TillDb.CreateAsync();
        var bridge = till.Services.GetRequiredService<IDbBridge>();
        // Demo data is seeded so that the product lookup has a product with a barcode to find.
        await ZalmeVex.Data.DemoData.SeedIfEmptyAsync(bridge, new UuidV7Generator());
        var counter = new RetailCounter(till.Services.GetRequiredService<ParkedReceipts>(), till.Sales, TillDb.Marko.Id, false);
        await counter.StartAsync();
        Assert.True(counter.IsFresh);

        var found = await new ProductLookup(till.Services.GetRequiredService<IMasterDataStore>()).FindAsync("38600000101");
        Assert.True(found.IsFound);
        await counter.AddAsync(found.Product!, Quantity.FromDecimal(3m));
        var first = counter.Current!;
        // Money is compared in minor units, three times the unit price.
        Assert.Equal(found.Product!.Price.Minor * 3, first.Total.Minor);

        // A second receipt is parked beside the first; stepping back returns to it.
        await counter.NewAsync();
        await counter.AddAsync(found.Product, Quantity.One);
        Assert.Equal(2, counter.Receipts.Count);
        // StepAsync(-1) moves back one receipt and returns true when it can.
        Assert.True(await counter.StepAsync(-1));
        Assert.Equal(first.Id, counter.Current!.Id);

        var order = new OrderController(till.Sales, till.Services, TillDb.Marko, counter.Current);
        till.Dialogs.Answers.Enqueue(PaymentRules.Compose(PaymentType.Cash, order.Total, "", true, true, out _));
        Assert.True(await order.PayAsync(this));
        // After payment, the counter is expected to drop the paid receipt and show a fresh one,
        // leaving a single receipt in its list.
        await counter.AfterPaidAsync();
        Assert.True(counter.IsFresh);
        Assert.Single(counter.Receipts);
        Assert.Equal(Quantity.FromDecimal(3m), Assert.Single(till.Device.Printed).Lines.Single().Quantity);
    }
}
