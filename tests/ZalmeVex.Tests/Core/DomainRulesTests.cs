/*
 * Covers small domain rules: parsing typed money, cash rounding to whole denars, which day a
 * business-day time belongs to, and mapping VAT rates to groups.
 */
using ZalmeVex.Core.Domain;

namespace ZalmeVex.Tests.Core;

public sealed class DomainRulesTests
{
    [Fact]
    public void MoneyText_ReadsTypedAmountsAndRoundsToHundredths()
    {
        // Dots group thousands and the comma is the decimal point, so 1000.505 rounds to 1000.51.
        // A lone dot, as in 12.5, is read as the decimal point.
        Assert.True(MoneyText.TryParse("1.000,505", out Money grouped));
        Assert.Equal(new Money(100051), grouped);
        Assert.True(MoneyText.TryParse("12.5", out Money dotted));
        Assert.Equal(new Money(1250), dotted);
        Assert.False(MoneyText.TryParse("-5", out Money _));
        Assert.True(MoneyText.TryParse("-5", out Money negative, allowNegative: true));
        Assert.Equal(new Money(-500), negative);
        // Comma grouping with a dot decimal is refused.
        Assert.False(MoneyText.TryParse("1,000.5", out Money _));
    }

    [Fact]
    public void CashRounding_GoesToWholeDenarsHalfUp()
    {
        // 12.49 goes down to 12.00 and 12.50 goes up to 13.00. With false the amount is left
        // alone.
        Assert.Equal(new Money(1200), CashRounding.ToCash(new Money(1249), true));
        Assert.Equal(new Money(1300), CashRounding.ToCash(new Money(1250), true));
        Assert.Equal(new Money(1249), CashRounding.ToCash(new Money(1249), false));
        // The stored text "0" turns rounding off, and a missing value means on.
        Assert.False(CashRounding.Parse("0"));
        Assert.True(CashRounding.Parse(null));
    }

    [Fact]
    public void BusinessDay_EndsAtTheNextDaysStart()
    {
        // The default day starts at 05:00, so 03:30 still belongs to the previous day. The range
        // ends one second before the next start.
        var day = new BusinessDay(BusinessDay.DefaultStart);
        Assert.Equal(new DateOnly(2026, 7, 15), day.DateOf(new DateTime(2026, 7, 16, 3, 30, 0)));
        Assert.Equal(new DateOnly(2026, 7, 16), day.DateOf(new DateTime(2026, 7, 16, 5, 0, 0)));
        var (from, to) = day.RangeOf(new DateOnly(2026, 7, 15));
        Assert.Equal((new DateTime(2026, 7, 15, 5, 0, 0), new DateTime(2026, 7, 16, 4, 59, 59)), (from, to));
    }

    [Fact]
    public void VatRules_FindTheGroupOfARateAndRefuseAnUnknownOne()
    {
        // With true, a rate not in the list throws. With false, every rate maps to G. G is not
        // listed here and gets a zero rate.
        var rules = new VatRules(true, [new VatRate(VatGroup.A, new Percent(1800)), new VatRate(VatGroup.B, new Percent(500))]);
        Assert.Equal(VatGroup.B, rules.GroupFor(new Percent(500)));
        Assert.Throws<VatGroupNotFoundException>(() => rules.GroupFor(new Percent(1000)));
        Assert.Equal(VatGroup.G, new VatRules(false, []).GroupFor(new Percent(1800)));
        Assert.Equal(Percent.Zero, rules.RateFor(VatGroup.G));
    }
}
