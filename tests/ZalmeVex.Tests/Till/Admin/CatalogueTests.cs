/*
 * Runs the catalogue editing helpers over TillHost services. A product is added, checked against
 * the VAT rules and price parsing, refused a duplicate code and edited; then a button colour is
 * set and a happy-hour rule is saved and deleted. After each rule change the HappyHour service is
 * asked about the product at 17:00 and 19:00 today. Saves and deletes go through ScriptedDialogs
 * rather than a screen.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;

namespace ZalmeVex.Tests.Till.Admin;

[Collection(nameof(TillServicesTests))]
public sealed class CatalogueTests
{
    /// <summary>
    /// Both flags are set on this user, who is passed as the actor for rule saves and deletes.
    /// </summary>
    private static readonly UserInfo Boss = new(1, "boss", "Шеф", true, true);

    [Fact]
    public Task AProductIsAddedAndEdited_AndAHappyHourRuleAppliesAtItsHour() => TillHost.RunAsync(async sp =>
    {
        var catalog = sp.GetRequiredService<ICatalogEditor>();
        var dialogs = new ScriptedDialogs();
        // A rules set with a zero-rate group G; AllowedRates must leave it out.
        var rules = new VatRules(true, [new(VatGroup.A, Percent.FromDecimal(18)), new(VatGroup.B, Percent.FromDecimal(5)),
            new(VatGroup.G, Percent.Zero)]);
        Assert.DoesNotContain(ProductsEditing.AllowedRates(rules), r => r.Group == VatGroup.G);
        // Three decimal places are rejected, with -1.
        Assert.Equal(-1, ProductsEditing.ReadPrice("12.345"));

        // A comma is accepted as the decimal mark: "120,50" becomes 12050 minor units.
        var draft = new CatalogDraft("501", "Лимонада", "", null, "ком", Money.FromDecimal(ProductsEditing.ReadPrice("120,50")),
            VatGroup.B, rules.RateFor(VatGroup.B), false);
        var id = await ProductsEditing.SaveAsync(catalog, dialogs, this, null, draft);
        Assert.NotNull(id);
        // A second product may not take the same code; the first keeps its own on an edit.
        Assert.Null(await ProductsEditing.SaveAsync(catalog, dialogs, this, null, draft with { Name = "Друга" }));
        Assert.Equal(id, await ProductsEditing.SaveAsync(catalog, dialogs, this, id, draft with { VatGroup = VatGroup.A,
            VatRate = rules.RateFor(VatGroup.A) }));
        var entry = Assert.Single(await catalog.ListAsync("Лимонада"));
        Assert.Equal((VatGroup.A, 12050L, "Лимонада"), (entry.VatGroup, entry.Price.Minor, entry.ShortName));
        var looks = sp.GetRequiredService<IButtonLookEditor>();
        await looks.SetColorAsync(ButtonKind.Product, entry.Id, "#FF8800");
        Assert.Equal("#FF8800", (await looks.GetAsync(ButtonKind.Product, entry.Id))?.Color);

        var happy = new HappyHourEditing(sp.GetRequiredService<IPriceRuleStore>(), sp.GetRequiredService<HappyHour>(),
            sp.GetRequiredService<IAuditLog>(), sp.GetService<ISettingsStore>(), sp.GetService<BackendSelection>());
        Assert.Null(await happy.OwnerTextAsync());
        // For these arguments WhyNot returns a reason, so the rule would not be accepted as given.
        Assert.NotNull(HappyHourEditing.WhyNot("Попладне", RuleDays.Every, new(16, 0), new(18, 0), 0, 0));
        await happy.SaveAsync(HappyHourEditing.NewRule() with { Name = "Попладне", ProductIds = [entry.Id] }, Boss);
        var product = await sp.GetRequiredService<IMasterDataStore>().FindByCodeAsync("501");
        var hour = sp.GetRequiredService<HappyHour>();
        var today = DateTime.Today;
        // The rule covering 16:00 to 18:00 every day gives a price at 17:00 and none at 19:00.
        Assert.NotNull(hour.For(product!, today.AddHours(17)));
        Assert.Null(hour.For(product!, today.AddHours(19)));
        Assert.True(await happy.DeleteAsync(dialogs, this, Assert.Single(await happy.RulesAsync()), Boss));
        // After the delete, HappyHour no longer gives the product a price at 17:00.
        Assert.Null(hour.For(product!, today.AddHours(17)));
    });
}
