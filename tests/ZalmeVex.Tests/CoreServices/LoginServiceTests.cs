/*
 * Tests LoginService over SQLite with three seeded users, two of whom share a PIN. It covers the
 * keypad lock after repeated wrong PINs and how confirmation differs from login.
 */
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data.Stores;

namespace ZalmeVex.Tests.CoreServices;

public class LoginServiceTests
{
    private static async Task<LoginService> BuildAsync(ServiceDb db, TestClock clock)
    {
        // ana and goran both use 2222, for the shared-PIN case.
        await db.Bridge.ExecuteAsync(
            """
            INSERT INTO md_user (is_local, username, display_name, pin, is_supervisor, can_discount, is_active, removed)
            VALUES (1, 'marko', 'Марко', '1111', 0, 0, 1, 0), (1, 'ana', 'Ана', '2222', 0, 0, 1, 0),
                   (1, 'goran', 'Горан', '2222', 0, 0, 1, 0);
            """);
        return new LoginService(new SqliteMasterDataStore(db.Bridge),
            new SqliteAuditLog(db.Bridge, new UuidV7Generator(), clock, Guid.NewGuid()), clock);
    }

    [Fact]
    public async Task Wrong_pins_lock_the_keypad_even_for_the_right_one_until_the_time_is_up()
    {
        await using var db = await ServiceDb.CreateAsync();
        var clock = new TestClock();
        var login = await BuildAsync(db, clock);

        // MaxFailures wrong tries lock the keypad, after which the right PIN is refused too.
        for (var i = 0; i < PinLock.MaxFailures; i++)
            Assert.Null(await login.LoginAsync("9999"));
        Assert.Equal(PinRefusal.Locked, login.Refusal);
        Assert.Null(await login.LoginAsync("1111"));
        Assert.Null(login.CurrentUser);

        // Moving the clock on by LockTime is enough to unlock it.
        clock.Now += PinLock.LockTime;
        Assert.Equal("marko", (await login.LoginAsync("1111"))?.Username);
        Assert.Equal("marko", login.CurrentUser?.Username);
        Assert.Null(login.RefusalText);
        login.Logout();
        Assert.Null(login.CurrentUser);
    }

    [Fact]
    public async Task A_pin_two_users_share_identifies_no_one_and_confirming_logs_no_one_in()
    {
        await using var db = await ServiceDb.CreateAsync();
        var login = await BuildAsync(db, new TestClock());

        Assert.Null(await login.ConfirmUserAsync("2222"));
        Assert.Equal(PinRefusal.Shared, login.Refusal);
        Assert.Null(await login.ConfirmSupervisorAsync("1111"));
        // marko is not a supervisor, so his PIN fails. 0000 confirms Администратор, who is not
        // among the rows inserted here. Confirming sets no current user.
        Assert.Equal("Администратор", (await login.ConfirmSupervisorAsync("0000"))?.Username);
        Assert.Null(login.CurrentUser);
        Assert.False(login.CanEnterAdministrationWithoutPin());
    }
}
