/*
 * Runs the till's login, bill-transfer and payment screens headless over the same service
 * registrations the program uses. OnDemoTillAsync points ZALMEVEX_ROOT at a new temporary folder,
 * builds a host, migrates, seeds demo data and terminal settings, runs the test and then undoes
 * all of it. The login and supervisor screens are fed keys one at a time with a short pause
 * between them. The payment test needs no host and works on the dialog alone. The collection
 * attribute keeps these tests from running alongside others that share the same process-wide
 * state.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ZalmeVex.Avalonia;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Tests.Program.Admin;
using ZalmeVex.Till;

namespace ZalmeVex.Tests.Program;

/// <summary>The till's screens over the services Program.Main builds, on the demo data, headless.</summary>
[Collection("TillServicesTests")]
public sealed class ProgramTests
{
    /// <summary>Runs <paramref name="test"/> on a migrated, demo-seeded till under a fresh ZALMEVEX_ROOT.</summary>
    private static async Task OnDemoTillAsync(Func<IServiceProvider, Task> test)
    {
        // A new folder per run keeps each test's database and files apart from the others and from
        // a real install.
        var root = Directory.CreateTempSubdirectory("zv-program-").FullName;
        // The previous value is kept so the finally block can put it back, null included, for
        // later tests in the process.
        var before = Environment.GetEnvironmentVariable("ZALMEVEX_ROOT");
        Environment.SetEnvironmentVariable("ZALMEVEX_ROOT", root);
        try
        {
            // Runs after the variable is set, so the folders are created under the temporary root.
            AppPaths.EnsureCreated();
            var options = new TillOptions(null, false, true);
            using var host = Host.CreateDefaultBuilder().ConfigureServices(services =>
            {
                TillServices.AddTill(services, options);
                RemoteSupportServices.AddRemoteSupport(services, options);
            }).Build();
            var provider = host.Services;
            // Migration has to come first, since seeding and terminal settings write into the
            // tables it creates.
            await provider.GetRequiredService<MigrationRunner>().MigrateAsync();
            await DemoData.SeedIfEmptyAsync(provider.GetRequiredService<IDbBridge>(), provider.GetRequiredService<IIdGenerator>());
            await TerminalSettings.EnsureAsync(provider.GetRequiredService<IDbBridge>(),
                provider.GetRequiredService<IIdGenerator>().NewId(), DateTime.Now);
            await test(provider);
        }
        finally
        {
            // Restores the environment before deleting, so nothing later resolves paths into a
            // folder that is about to go.
            Environment.SetEnvironmentVariable("ZALMEVEX_ROOT", before);
            // Pooled SQLite connections can keep the database file open; clearing them lets the
            // recursive delete succeed.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(root, true);
        }
    }

    /// <summary>Types a PIN on the login screen as a person does, slower than a key card's burst.</summary>
    private static async Task TypeAsync(LoginScreen login, params Key[] keys)
    {
        foreach (var key in keys)
        {
            login.OnKey(key);
            // A 90 ms gap per key makes the input look like a person typing rather than a card
            // reader's fast burst of keys.
            await Task.Delay(90);
        }
    }

    [AvaloniaFact]
    public Task The_demo_PIN_logs_marko_in_and_a_wrong_one_does_not() => OnDemoTillAsync(async services =>
    {
        var login = new LoginScreen(services);
        var window = new Window { Width = 1366, Height = 768, Content = login };
        window.Show();
        var logged = new TaskCompletionSource<UserInfo>();
        login.LoggedIn += user => logged.TrySetResult(user);

        // A wrong PIN comes first; after a 300 ms wait the login task must still be incomplete, so
        // no LoggedIn event was raised.
        await TypeAsync(login, Key.D9, Key.D9, Key.D9, Key.D9, Key.Enter);
        await Task.Delay(300);
        Assert.False(logged.Task.IsCompleted);

        await TypeAsync(login, Key.D1, Key.D1, Key.D1, Key.D1, Key.Enter);
        // The valid PIN must raise LoggedIn within ten seconds with the expected username.
        var marko = await logged.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("marko", marko.Username);
        window.Close();
    });

    [AvaloniaFact]
    public Task Marko_hands_his_table_to_ana_when_she_types_her_PIN() => OnDemoTillAsync(async services =>
    {
        // The layer is shown first so the supervisor dialog that the transfer opens has somewhere
        // to appear.
        var layer = AdminPagesTests.ShowLayer();
        var users = services.GetRequiredService<IMasterDataStore>();
        var marko = (await users.FindUserByPinAsync("1111"))!;
        var table = Guid.NewGuid();
        // Opens a bill for a fresh table id owned by the first user, giving LoadAsync exactly one
        // bill to return.
        await services.GetRequiredService<SalesService>().OpenBillAsync(marko.Id, table, "5");
        var actions = new OpenBillActions(services, new AvaloniaDialogs(services), marko);
        // Not awaited yet: the transfer waits on the PIN dialog, which the loop below fills in.
        var handing = actions.TransferAsync(this, (await actions.LoadAsync()).Single());
        await AdminPagesTests.UntilAsync(() => layer.IsOpen);

        var pin = layer.GetLogicalDescendants().OfType<SupervisorDialog>().Single();
        foreach (var key in new[] { Key.D2, Key.D2, Key.D2, Key.D2, Key.Enter })
        {
            pin.OnKey(key);
            await Task.Delay(90);
        }
        // The transfer must report true, and ownership of the table's open document must move to
        // the user whose PIN was typed.
        Assert.True(await handing.WaitAsync(TimeSpan.FromSeconds(10)));
        var ana = (await users.FindUserByPinAsync("2222"))!;
        Assert.Equal(ana.Id, (await services.GetRequiredService<IDocumentStore>().GetOpenForTableAsync(table))!.OwnerUserId);
    });

    [AvaloniaFact]
    public async Task The_card_key_pays_the_whole_bill_by_card_after_a_card_part_was_set()
    {
        var layer = AdminPagesTests.ShowLayer();
        // A 1000 bill. Typing 300 and then F4 sets a partial card amount before the card key is
        // fired.
        var dialog = new PaymentDialog(new PaymentRequest(1000m, null, false, PaymentType.Cash, true));
        var paid = layer.ShowAsync(dialog);
        foreach (var key in new[] { Key.D3, Key.D0, Key.D0, Key.F4 })
            dialog.OnKey(key);

        // Firing the card button must override that 300: the result is a single card payment of
        // the whole bill. Money(100000) is 1000 in minor units, just as 120.50 becomes 12050 in
        // CatalogueTests.
        dialog.GetLogicalDescendants().OfType<Tap>().Single(t => t.Label == "Плати со картичка").Fire();
        var payment = Assert.Single((await paid.WaitAsync(TimeSpan.FromSeconds(5))).Payments);
        Assert.Equal(PaymentType.Card, payment.Type);
        Assert.Equal(new ZalmeVex.Core.Domain.Money(100000), payment.Amount);
    }
}
