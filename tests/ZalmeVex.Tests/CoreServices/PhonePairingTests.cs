/*
 * Tests PhonePairing over SQLite: a code pairs one device once, and the returned token identifies
 * it later. Expired codes and devices beyond the allowance are refused.
 */
using ZalmeVex.Core.Application;
using ZalmeVex.Data.Stores;

namespace ZalmeVex.Tests.CoreServices;

public class PhonePairingTests
{
    [Fact]
    public async Task A_code_pairs_one_device_once_and_its_token_recognises_it()
    {
        await using var db = await ServiceDb.CreateAsync();
        var clock = new TestClock();
        var pairing = new PhonePairing(new SqlitePhoneStore(db.Bridge), clock);

        var code = pairing.NewCode(1, DeviceKind.Phone, null, false);
        Assert.Equal(DeviceKind.Phone, pairing.KindOf(code, false));
        Assert.Null(pairing.KindOf(code, true));
        // The name is stored trimmed, and the same code cannot complete a second pairing.
        var paired = await pairing.CompleteAsync(code, " Марко ", default, false);
        Assert.NotNull(paired);
        Assert.Null(await pairing.CompleteAsync(code, "Втор", default, false));

        var device = await pairing.RecogniseAsync(paired.Value.Token);
        Assert.Equal(paired.Value.Device.Id, device?.Id);
        Assert.Equal("Марко", device?.Name);
        Assert.Null(await pairing.RecogniseAsync("не-е-токен"));
    }

    [Fact]
    public async Task An_expired_code_and_a_device_over_the_allowance_are_refused()
    {
        await using var db = await ServiceDb.CreateAsync();
        var clock = new TestClock();
        var pairing = new PhonePairing(new SqlitePhoneStore(db.Bridge), clock, new OnePhone());

        var late = pairing.NewCode(1, DeviceKind.Till, null, false);
        Assert.Matches("^[0-9]{6}$", late);
        // One second past CodeLifetime the code fails both lookup and completion.
        clock.Now += PhonePairing.CodeLifetime + TimeSpan.FromSeconds(1);
        Assert.Null(pairing.KindOfTillCode(late));
        Assert.Null(await pairing.CompleteAsync(late, "Каса 2"));

        Assert.NotNull(await pairing.CompleteAsync(pairing.NewCode(1, DeviceKind.Phone, null, false), "Прв"));
        // OnePhone allows a single phone, so the second phone's fresh code is refused.
        Assert.Null(await pairing.CompleteAsync(pairing.NewCode(1, DeviceKind.Phone, null, false), "Втор"));
    }

    /// <summary>
    /// An allowance fixed at one phone.
    /// </summary>
    private sealed class OnePhone : IPhoneAllowance
    {
        public int? MaxPhones => 1;
    }
}
