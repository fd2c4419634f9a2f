/*
 * Checks Holidays.At, which maps a moment to a HolidayLook made of an occasion and a theme number
 * that changes with the year the occasion opens in. It also checks HolidayWatch, which reads a
 * supplied clock, greets once when an occasion begins and follows a day forced with
 * Holidays.Pretend.
 */
using ZalmeVex.Till;

namespace ZalmeVex.Tests.Till.Look;

public sealed class HolidaysTests
{
    [Fact]
    public void At_FindsTheOccasionAndTurnsTheThemeWithTheYearItOpens()
    {
        Assert.Equal(new HolidayLook(Occasion.NewYear, 0), Holidays.At(new DateTime(2026, 12, 31, 20, 0, 0)));
        // New Year's Eve and New Year's Day are one occasion, so they wear one theme.
        Assert.Equal(new HolidayLook(Occasion.NewYear, 1), Holidays.At(new DateTime(2027, 12, 31)));
        Assert.Equal(new HolidayLook(Occasion.NewYear, 1), Holidays.At(new DateTime(2028, 1, 1)));
        Assert.Equal(new HolidayLook(Occasion.Christmas, 2), Holidays.At(new DateTime(2029, 1, 7)));
        Assert.Equal(new HolidayLook(Occasion.WomensDay, 0), Holidays.At(new DateTime(2032, 3, 8)));
        Assert.Equal(new HolidayLook(Occasion.Birthday, 4), Holidays.At(new DateTime(2026, 10, 9)));
        // A day outside every occasion gives a look whose IsOn is false.
        Assert.False(Holidays.At(new DateTime(2027, 3, 9)).IsOn);
        Assert.True(Holidays.At(new DateTime(2027, 1, 6)).Snow);
    }

    [Fact]
    public void Watch_GreetsOnceAnOccasionAndFollowsThePretendedDay()
    {
        var now = new DateTime(2027, 3, 7, 23, 59, 0);
        var watch = new HolidayWatch(() => now);
        // Before the occasion, Check gives HolidayLook.None and no greeting. Two minutes later the
        // occasion has begun, so the next Check greets and the one after stays silent.
        Assert.Equal((HolidayLook.None, (string?)null), watch.Check());
        now = now.AddMinutes(2);
        Assert.Equal("Среќен 8 Март!", watch.Check().Greeting);
        Assert.Null(watch.Check().Greeting);
        try
        {
            Holidays.Pretend(new DateTime(2027, 10, 9));
            Assert.Equal((new HolidayLook(Occasion.Birthday, 0), "Денес касата има роденден!"), watch.Check());
        }
        finally
        {
            // Pretend(null) in finally clears the forced day, so later checks and other tests go
            // back to the clock.
            Holidays.Pretend(null);
        }
        // With the forced day cleared, the watch again reports the clock's occasion.
        Assert.Equal(Occasion.WomensDay, watch.Check().Look.Occasion);
    }
}
