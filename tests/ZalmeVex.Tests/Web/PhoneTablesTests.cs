/*
 * Exercises the phone front end against a started PhoneHost, resolving PhoneSession and
 * PhoneTables from a DI scope so that each scope acts as one phone. LogInAsync, like the
 * PhoneTables actions, returns null on success and a non-null value on failure. The tests cover a
 * full table round, resuming a login on an own phone, and the gate and lockout on remote logins.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;
using ZalmeVex.Web;

namespace ZalmeVex.Tests.Web;

public sealed class PhoneTablesTests
{
    [Fact]
    public async Task Waiter_LogsInByPin_OpensATable_AddsTwoProducts_AndSendsTheRound()
    {
        await using var host = await PhoneHost.StartAsync();
        await using var scope = host.Services.CreateAsyncScope();
        var session = scope.ServiceProvider.GetRequiredService<PhoneSession>();
        var tables = scope.ServiceProvider.GetRequiredService<PhoneTables>();
        session.PhoneName = "Телефон";

        // "9999" is refused and leaves User unset, while "1111" then succeeds as user 1.
        Assert.NotNull(await session.LogInAsync("9999"));
        Assert.Null(session.User);
        Assert.Null(await session.LogInAsync("1111"));
        Assert.Equal(1, session.User!.Id);

        var floor = await tables.FloorAsync(null);
        var table = floor.Tables[0];
        Assert.Equal(TableState.Free, table.State);
        // OpenAsync comes first because AddAsync and ConfirmAsync act on the table this scope has
        // open, exposed as Bill.
        Assert.Null(await tables.OpenAsync(table.Id));
        var products = await tables.ProductsAsync((await tables.GroupsAsync())[0].Id);
        Assert.Null(await tables.AddAsync(products[0]));
        Assert.Null(await tables.AddAsync(products[1], 2));
        Assert.Null(await tables.ConfirmAsync());
        Assert.All(tables.Bill!.ActiveLines, line => Assert.True(line.IsConfirmed));

        // Another phone sees the table held; once left, it is the waiter's own, with its amount.
        await using (var other = host.Services.CreateAsyncScope())
        {
            var otherSession = other.ServiceProvider.GetRequiredService<PhoneSession>();
            await otherSession.LogInAsync("2222");
            // A second scope stands for another phone, and it sees table 0 as Locked while the
            // first scope still holds it open.
            var held = (await other.ServiceProvider.GetRequiredService<PhoneTables>().FloorAsync(null)).Tables[0];
            Assert.Equal(TableState.Locked, held.State);
        }
        // Only after LeaveAsync does the same table read as Mine, with a non-null amount.
        await tables.LeaveAsync();
        var mine = (await tables.FloorAsync(null)).Tables[0];
        Assert.Equal(TableState.Mine, mine.State);
        Assert.NotNull(mine.Amount);
    }

    [Theory]
    [InlineData(PhoneMode.Own, true)]
    [InlineData(PhoneMode.Shared, false)]
    public async Task OwnPhone_BringsTheWaiterBackForTheDay_ASharedOneAsksAgain(PhoneMode mode, bool resumes)
    {
        await using var host = await PhoneHost.StartAsync();
        // Both scopes reuse this PhoneId so that the second scope can recognise the phone.
        var phone = Guid.NewGuid();
        await using (var first = host.Services.CreateAsyncScope())
        {
            var session = first.ServiceProvider.GetRequiredService<PhoneSession>();
            (session.PhoneId, session.PhoneMode) = (phone, mode);
            await session.LogInAsync("1111");
        }
        await using var next = host.Services.CreateAsyncScope();
        var again = next.ServiceProvider.GetRequiredService<PhoneSession>();
        (again.PhoneId, again.PhoneMode) = (phone, mode);
        // In Own mode the session comes back as user 1 without a PIN, and in Shared mode User
        // stays null.
        await again.ResumeAsync();
        Assert.Equal(resumes, again.User?.Id == 1);
    }

    [Fact]
    public async Task RemoteLogin_IsForSupervisorsOnly_AndLocksOutAfterFiveMisses()
    {
        // One PulseAccess instance is registered so that the test can open the remote door and use
        // its MaxFailures count.
        var pulse = new PulseAccess();
        await using var host = await PhoneHost.StartAsync(s => s.AddSingleton(pulse));
        await using var scope = host.Services.CreateAsyncScope();
        var session = scope.ServiceProvider.GetRequiredService<PhoneSession>();
        session.IsRemote = true;
        session.PhoneId = Guid.NewGuid();

        Assert.NotNull(await session.LogInAsync("3333"));   // the door is closed
        pulse.Open("remote-test.example");
        Assert.NotNull(await session.LogInAsync("1111"));   // a waiter
        Assert.Null(session.User);
        // MaxFailures wrong PINs trip the lockout, and after that even 3333, which the test treats
        // as the right PIN, is refused.
        for (var i = 0; i < PulseAccess.MaxFailures; i++) await session.LogInAsync("9876");
        Assert.NotNull(await session.LogInAsync("3333"));   // locked out, even with the right PIN
        Assert.Null(session.User);
    }
}
