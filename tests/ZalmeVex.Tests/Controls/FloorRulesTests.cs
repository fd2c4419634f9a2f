/*
 * Checks the floor plan's pure helpers. FloorLayoutMath returns the moved boxes' new centres in
 * input order for align, spread and snap. FloorText derives a table's state, timer alert and badge
 * from its open bills, as seen by one waiter.
 */
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;

namespace ZalmeVex.Tests.Controls;

public sealed class FloorRulesTests
{
    [Fact]
    public void LayoutMath_LinesUpOnTheAnchorSpreadsEvenlyAndSnapsToAnEdge()
    {
        // The results are centres. Box 0 (width 20) takes the anchor's left edge 50, so its centre
        // goes to 60,10. Anchor box 1 keeps its centre at 65,45.
        var left = FloorLayoutMath.Arrange([new(10, 0, 20, 20), new(50, 40, 30, 10)], FloorAlign.Left, 1);
        Assert.Equal([(60.0, 10.0), (65.0, 45.0)], left);
        // With no anchor the outer boxes stay put. The 80 of free width between 0 and 120 gives
        // two gaps of 40, so the box at 15 moves to x 50, centre 55.
        var spread = FloorLayoutMath.Arrange([new(100, 0, 20, 10), new(0, 0, 10, 10), new(15, 0, 10, 10)],
            FloorAlign.DistributeHorizontally, null);
        Assert.Equal([(110.0, 5.0), (5.0, 5.0), (55.0, 5.0)], spread);
        // The own left edge (42) is 2 from the other's left edge (40): it snaps, with a guide there.
        Assert.Equal((50.0, 300.0, 40.0, (double?)null),
            FloorLayoutMath.Snap(52, 300, 10, 10, [new FloorBox(40, 0, 30, 30)], 6));
    }

    [Fact]
    public void FloorText_StateAlertAndBadgeFollowTheBills()
    {
        var now = new DateTime(2027, 5, 1, 20, 0, 0);
        // Every bill has its last order at now, so any amber or red below comes from how long the
        // bill has been open.
        OpenDocumentInfo Bill(long owner, int minutesOpen, DateTime? preBill = null) =>
            new(Guid.NewGuid(), DocumentKind.Receipt, Guid.NewGuid(), "5", owner, now.AddMinutes(-minutesOpen),
                Money.FromDecimal(1250), 1, LastOrderAt: now, PreBillPrintedAt: preBill);
        var waiter = new UserInfo(7, "ana", "Ана", false, false);

        Assert.Equal(TableState.Free, FloorText.StateOf(null, 7));
        Assert.Equal(TableState.OccupiedByOther, FloorText.StateOf([Bill(8, 5)], 7));
        // Any bill of the waiter's own makes the table Mine, even beside another waiter's bill.
        Assert.Equal(TableState.Mine, FloorText.StateOf([Bill(8, 5), Bill(7, 5)], 7));
        Assert.Equal(TableState.WaitingForPayment, FloorText.StateOf([Bill(7, 5, now)], 7));

        Assert.Equal(FloorAlert.None, FloorText.AlertOf([Bill(7, 5)], now, FloorTimerSettings.Default, 20));
        Assert.Equal(FloorAlert.Amber, FloorText.AlertOf([Bill(7, 70)], now, FloorTimerSettings.Default, 20));
        Assert.Equal(FloorAlert.Red, FloorText.AlertOf([Bill(7, 130)], now, FloorTimerSettings.Default, 20));
        // The pre-bill was printed 25 minutes ago, past the 20 given last, and that yields the
        // Bill alert.
        Assert.Equal(FloorAlert.Bill, FloorText.AlertOf([Bill(7, 30, now.AddMinutes(-25))], now, FloorTimerSettings.Default, 20));

        // The waiter's own bill shows its amount, with dot grouping and a decimal comma, then the
        // minutes open. Another waiter's bill without seeOthers shows only the minutes.
        Assert.Equal("1.250,00 · 35 мин", FloorText.BadgeOf([Bill(7, 35)], now, waiter, seeOthers: false));
        Assert.Equal("35 мин", FloorText.BadgeOf([Bill(8, 35)], now, waiter, seeOthers: false));
    }
}
