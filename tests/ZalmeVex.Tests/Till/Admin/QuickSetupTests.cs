/*
 * Runs first-run setup on an empty till. NeedAsync reports everything needed, and a plan from
 * PlanFor is filled in through QuickSetup's checks, each returning null when accepted and a
 * message when refused. FinishAsync writes the plan, after which only the licence is missing, and
 * saving an own licence clears the need. Staff, product price and table count are then read back
 * from the stores and the database.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;

namespace ZalmeVex.Tests.Till.Admin;

[Collection(nameof(TillServicesTests))]
public sealed class QuickSetupTests
{
    [Fact]
    public Task AQuickSetupCreatesItsUsersProductsAndARoomOfTables() => TillHost.RunAsync(async sp =>
    {
        Assert.Equal(SetupNeed.Everything, await SetupWizardSteps.NeedAsync(sp, client: false));
        var plan = SetupWizardSteps.PlanFor(null, retail: false, free: true);
        // The PIN 0000 is refused for the administrator, so another PIN is set next.
        Assert.NotNull(QuickSetup.AdministratorProblem(plan, "Марија", "0000"));
        plan.Administrator = plan.Administrator with { Name = "Марија", Pin = "4321" };
        Assert.Null(QuickSetup.AddUser(plan, "Ана", "1234", false));
        // A second user with the same PIN 1234 as the first is refused.
        Assert.NotNull(QuickSetup.AddUser(plan, "Бојан", "1234", false));
        Assert.Null(QuickSetup.Tick(plan, "Еспресо", true));
        // The price 85 is kept in minor units and read back as 8500.
        Assert.Null(QuickSetup.SetPrice(plan, "Еспресо", "85"));
        // ClampTables(500) caps the count at MostTables, which is the number of tables later
        // counted in this room.
        plan.Rooms[0] = plan.Rooms[0] with { Name = "Тераса", Tables = QuickSetup.ClampTables(500) };
        Assert.Null(QuickSetup.RoomsProblem(plan));

        Assert.Null(SetupWizardSteps.ProblemsText(await SetupWizardSteps.FinishAsync(sp, plan)));
        Assert.Equal(SetupNeed.LicenceOnly, await SetupWizardSteps.NeedAsync(sp, client: false));
        await SetupWizardSteps.SaveLicenceAsync(sp.GetRequiredService<ISettingsStore>(), own: true);
        Assert.Equal(SetupNeed.None, await SetupWizardSteps.NeedAsync(sp, client: false));
        var staff = await sp.GetRequiredService<IStaffEditor>().ListAsync();
        Assert.Contains(staff, u => u.DisplayName == "Марија" && u.Pin == "4321" && u.IsSupervisor);
        Assert.Contains(staff, u => u.DisplayName == "Ана");
        var espresso = Assert.Single(await sp.GetRequiredService<ICatalogEditor>().ListAsync("Еспресо"));
        Assert.Equal(8500, espresso.Price.Minor);
        var floor = sp.GetRequiredService<IDbBridge>();
        var tables = await floor.QueryAsync("SELECT COUNT(*) AS n FROM zalmevex_table t JOIN zalmevex_section s ON s.id = t.section_id WHERE s.name = 'Тераса'");
        Assert.Equal(QuickSetup.MostTables, tables.First?.GetInt64("n"));
    });
}
