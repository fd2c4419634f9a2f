/*
 * Exercises application rules that need no store: which modifier groups and combo items apply to a
 * product, and reading a GTIN from a scanned GS1 string. It also covers the floor timer and fiscal
 * clock text, and an invoice sheet built from a bill whose prices already include VAT.
 */
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Tests.Core;

public sealed class ApplicationRulesTests
{
    [Fact]
    public void ModifierSetup_FindsGroupsByProductOrItsGroup()
    {
        ModifierGroup Group(long id, int sort) => new(id, "g" + id, ModifierKind.Extra, 0, 0, sort, []);
        // Group 1 targets product 101, group 2 targets product group 10 and group 3 another
        // product. For(101, 10) therefore gets groups 1 and 2, ordered by sort value (1 before 2),
        // and never group 3.
        var setup = new ModifierSetup([Group(1, 2), Group(2, 1), Group(3, 0)],
            [new ModifierTarget(1, "p", 101), new ModifierTarget(2, "g", 10), new ModifierTarget(3, "p", 999)],
            [new ComboItem(101, 5, Quantity.One)]);

        Assert.Equal([2L, 1L], setup.For(101, 10).Select(g => g.Id));
        Assert.Equal([1L], setup.For(101, null).Select(g => g.Id));
        Assert.Single(setup.ComboOf(101));
        Assert.Empty(setup.ComboOf(102));
        Assert.True(ModifierSetup.None.IsEmpty);
    }

    [Fact]
    public void Gs1_TakesTheGtinOutOfAnElementString()
    {
        Assert.Equal("38600000101", Gs1.ProductCode(" 38600000101 "));
        // After the ]C1 symbology prefix, AI 01 carries the 14-digit GTIN 03860000010123 and AI 10
        // the lot ABC. The expected code is that GTIN without its leading zero.
        Assert.Equal("3860000010123", Gs1.ProductCode("]C1010386000001012310ABC"));
        Assert.Equal(string.Empty, Gs1.ProductCode("  "));
    }

    [Fact]
    public void FloorTimer_TurnsAmberWhenIdleAndRedWhenLong()
    {
        var opened = new DateTime(2026, 3, 1, 12, 0, 0);
        // With these settings, open 45 and idle 25 gives None, and idle 40 gives Amber. Open 121
        // gives Red even though the last order was 2 minutes earlier.
        var settings = new FloorTimerSettings(60, 120, 30);
        Assert.Equal(TimerLevel.None, FloorTimer.Of(opened, opened.AddMinutes(20), opened.AddMinutes(45), settings));
        Assert.Equal(TimerLevel.Amber, FloorTimer.Of(opened, opened.AddMinutes(5), opened.AddMinutes(45), settings));
        Assert.Equal(TimerLevel.Red, FloorTimer.Of(opened, opened.AddMinutes(119), opened.AddMinutes(121), settings));
        Assert.Equal("1 ч 05 мин", FloorTimer.Minutes(opened, opened.AddMinutes(65)));
        // The fiscal clock writes day-month-two-digit-year. A bare ISO date is refused with null.
        Assert.Equal(new DateTime(2026, 3, 1, 21, 5, 9), FiscalClockFormat.Parse("01-03-26 21:05:09"));
        Assert.Null(FiscalClockFormat.Parse("2026-03-01"));
    }

    [Fact]
    public void InvoiceSheet_TakesTheVatOutOfPricesThatIncludeIt()
    {
        var bill = new Document { Id = Guid.NewGuid() };
        bill.AddLine(new DocumentLine { Name = "Кафе", UnitPrice = new Money(11800), Quantity = Quantity.One, VatGroup = VatGroup.A, VatRate = new Percent(1800) });
        bill.AddLine(new DocumentLine { Name = "Пица", UnitPrice = new Money(10500), Quantity = Quantity.One, VatGroup = VatGroup.B, VatRate = new Percent(500),
            DiscountKind = DiscountKind.Percent, DiscountPercent = new Percent(1000) });
        var customer = new CustomerInfo(Guid.Empty, null, "1", "Купувач", "4030000000000", "", "", true, "", "");
        var header = new InvoiceHeader { DaysValue = 15, NumberTemplate = "{NUMBER}/{SHORT_YEAR}" };

        // Кафе at 118.00 holds 18% VAT: base 100.00, VAT 18.00. Пица at 105.00 less 10% is 94.50
        // with 5% VAT: base 90.00, VAT 4.50. Total 212.50, discount 10.50, VAT 22.50, base 190.00.
        // Due 15 days after the issue date, and the template turns 12 into 12/26.
        var sheet = InvoiceSheet.From(bill, customer, header, header.Number(12, 2026), new DateOnly(2026, 3, 1), "Марко");

        Assert.Equal("12/26", sheet.Number);
        Assert.Equal(new DateOnly(2026, 3, 16), sheet.DueDate);
        Assert.Equal(new Money(11800 + 9450), sheet.Total);
        Assert.Equal(new Money(1050), sheet.Discount);
        Assert.Equal(new Money(1800 + 450), sheet.VatTotal);
        Assert.Equal(sheet.Total, sheet.Base + sheet.VatTotal);
        Assert.Equal([1, 2], sheet.Lines.Select(l => l.No));
        Assert.Equal(header, InvoiceHeader.FromJson(header.ToJson()));
    }
}
