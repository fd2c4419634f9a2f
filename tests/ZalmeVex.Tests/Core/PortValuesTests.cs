/*
 * Fixes how DbValues writes parameter values in the forms SQL compares, and which setting keys
 * stay on one till or differ per waiter.
 */
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Tests.Core;

public sealed class PortValuesTests
{
    [Fact]
    public void Normalise_WritesEachValueTheWaySqlComparesIt()
    {
        var id = Guid.Parse("0190f3a2-7b1c-7d00-8000-000000000001");
        Assert.Equal(id.ToString(), DbValues.Normalise(id));
        Assert.Equal("Closed", DbValues.Normalise(DocumentStatus.Closed));
        Assert.Equal(1, DbValues.Normalise(true));
        Assert.Equal(0, DbValues.Normalise(false));
        // DateTime keeps milliseconds in a fixed text layout.
        Assert.Equal("2026-03-01 09:05:07.042", DbValues.Normalise(new DateTime(2026, 3, 1, 9, 5, 7, 42, DateTimeKind.Utc)));
        Assert.Equal("2026-03-01", DbValues.Normalise(new DateOnly(2026, 3, 1)));
        // TimeOnly keeps only hours and minutes, so 59 seconds are dropped.
        Assert.Equal("07:30", DbValues.Normalise(new TimeOnly(7, 30, 59)));
        Assert.Equal(42L, DbValues.Normalise(42L));
        Assert.Null(DbValues.Normalise(null));
    }

    [Fact]
    public void SettingKeys_KeepDeviceSettingsOnTheTillAndFloorChoicePerWaiter()
    {
        Assert.True(SettingKeys.IsTillLocal("fiscal.port"));
        Assert.True(SettingKeys.IsTillLocal("slip.target"));
        Assert.False(SettingKeys.IsTillLocal("floor.show_heat"));
        // Each user id gets its own key.
        Assert.NotEqual(SettingKeys.FloorMineOnly(1), SettingKeys.FloorMineOnly(2));
    }
}
