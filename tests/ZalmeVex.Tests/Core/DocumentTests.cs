/*
 * Pins down the bill model: which lines count toward the total and the current round, and how
 * Rehydrate rebuilds a stored bill around a header. It also checks LinePricing's rounding, with
 * Money in hundredths, Quantity in thousandths and Percent in hundredths of a percent.
 */
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;

namespace ZalmeVex.Tests.Core;

public sealed class DocumentTests
{
    /// <summary>
    /// Builds an active line in round 0 with no guest unless told otherwise. Only price and
    /// quantity feed the totals.
    /// </summary>
    private static DocumentLine Line(long unitMinor, decimal quantity, int round = 0, LineStatus status = LineStatus.Active,
        int? guest = null) => new()
    {
        Id = Guid.NewGuid(),
        UnitPrice = new Money(unitMinor),
        Quantity = Quantity.FromDecimal(quantity),
        Round = round,
        Status = status,
        GuestNo = guest,
    };

    [Fact]
    public void Total_CountsActiveLinesOnly_AndCurrentRoundIsTheUnsentOnes()
    {
        var bill = new Document { Id = Guid.NewGuid() };
        bill.AddLine(Line(8000, 2, round: 1));                               // 160.00, sent
        bill.AddLine(Line(45000, 1, round: 0, guest: 2));                     // 450.00, not yet sent
        bill.AddLine(Line(13000, 1, round: 0, status: LineStatus.Cancelled)); // cancelled: no part of the bill

        // 160.00 plus 450.00 is 610.00. The cancelled 130.00 stays in Lines but counts in neither
        // ActiveLines nor the total.
        Assert.Equal(new Money(61000), bill.Total);
        Assert.Equal(2, bill.ActiveLines.Count);
        Assert.Equal(3, bill.Lines.Count);
        // Only the active round-0 line is in the current round. The round-1 line was sent, and the
        // cancelled round-0 line is left out.
        Assert.Single(bill.CurrentRound);
        Assert.Equal(new Money(45000), bill.CurrentRound.Single().UnitPrice);
        Assert.False(bill.IsEmpty);
        // One line with guest 2 is enough to split by guest. Lines with no guest add no number.
        Assert.True(bill.IsSplitByGuest);
        Assert.Equal([2], bill.GuestsWithLines);
    }

    [Fact]
    public void Rehydrate_KeepsTheHeaderAndSetsWhatOnlyTheStoreKnows()
    {
        var header = new Document { Id = Guid.NewGuid(), TableName = "5", Guests = 3 };
        var closed = new DateTime(2026, 3, 1, 21, 15, 0);

        var bill = Document.Rehydrate(header, DocumentStatus.Closed, 17, FiscalMode.Fiscal, closed,
            [Line(10000, 1.5m)], [new Payment(PaymentType.Cash, new Money(15000), new Money(20000), new Money(5000))]);

        Assert.Equal((header.Id, "5", 3), (bill.Id, bill.TableName, bill.Guests));
        Assert.Equal((DocumentStatus.Closed, 17, FiscalMode.Fiscal, closed), (bill.Status, bill.Number, bill.FiscalMode, bill.ClosedAt));
        // 1.5 units at 100.00 give 150.00.
        Assert.Equal(new Money(15000), bill.Total);
        Assert.Single(bill.Payments);
        // A bill with no lines is empty.
        Assert.True(new Document().IsEmpty);
    }

    [Fact]
    public void LineTotal_RoundsTheGrossAndTakesTheDiscountHalfAwayFromZero()
    {
        // 0.333 kg at 10.01: 3.33333 → 3.33.
        Assert.Equal(new Money(333), LinePricing.LineTotal(new Money(1001), new Quantity(333), DiscountKind.None, Percent.Zero, Money.Zero));
        // 10% of 1.05 is 0.105 → 0.11 off.
        Assert.Equal(new Money(94), LinePricing.LineTotal(new Money(105), Quantity.One, DiscountKind.Percent, new Percent(1000), Money.Zero));
        // A negative percent is a surcharge.
        Assert.Equal(new Money(1100), LinePricing.LineTotal(new Money(1000), Quantity.One, DiscountKind.Percent, new Percent(-1000), Money.Zero));
        // An amount discount comes off the line, not off each unit.
        Assert.Equal(new Money(1500), LinePricing.LineTotal(new Money(1000), Quantity.FromDecimal(2), DiscountKind.Amount, Percent.Zero, new Money(500)));
        // The percent is ignored unless the kind says percent.
        Assert.Equal(new Money(1000), LinePricing.LineTotal(new Money(1000), Quantity.One, DiscountKind.None, new Percent(5000), Money.Zero));
    }

    [Fact]
    public void UnitPriceAfterDiscount_RoundsHalfAwayFromZero()
    {
        // 20% off 10.00 is 8.00; 15% off 0.50 is 0.425 → 0.43 (0.075 off rounds to 0.08).
        Assert.Equal(new Money(800), LinePricing.UnitPriceAfterDiscount(new Money(1000), new Percent(2000)));
        Assert.Equal(new Money(42), LinePricing.UnitPriceAfterDiscount(new Money(50), new Percent(1500)));
        // A negative percent raises the price: -5% turns 10.00 into 10.50.
        Assert.Equal(new Money(1050), LinePricing.UnitPriceAfterDiscount(new Money(1000), new Percent(-500)));
    }
}
