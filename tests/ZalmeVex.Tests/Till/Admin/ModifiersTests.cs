/*
 * Drives ModifiersEditing through the scripted dialogs. Two products are created, a variant group
 * with a priced option is added and attached to one product, then that product becomes a combo
 * with the other as its component. The product picker is a closure over picked, so reassigning it
 * changes what the next call picks. Dialog answers come from the queued Texts in order.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;

namespace ZalmeVex.Tests.Till.Admin;

[Collection(nameof(TillServicesTests))]
public sealed class ModifiersTests
{
    [Fact]
    public Task AGroupWithAPaidOptionAppliesToAProduct_AndAComboGetsItsComponent() => TillHost.RunAsync(async sp =>
    {
        var catalog = sp.GetRequiredService<ICatalogEditor>();
        var masterData = sp.GetRequiredService<IMasterDataStore>();
        foreach (var (code, name) in new[] { ("901", "Пица"), ("902", "Сок") })
            await catalog.CreateProductAsync(new CatalogDraft(code, name, name, null, "ком", Money.FromDecimal(300), VatGroup.A, Percent.FromDecimal(18), false));
        var pizza = (await masterData.FindByCodeAsync("901"))!;
        var juice = (await masterData.FindByCodeAsync("902"))!;
        var picked = pizza;
        var dialogs = new ScriptedDialogs();
        var editing = new ModifiersEditing(sp.GetRequiredService<IModifierEditor>(), masterData, dialogs, () => Task.FromResult<ProductInfo?>(picked));
        var store = sp.GetRequiredService<IModifierStore>();

        // The four answers are consumed in order by the group and option dialogs: group name,
        // modifier kind, option name and an extra price of 50, which PriceText later shows as
        // +50.00.
        foreach (var answer in new[] { "Големина", nameof(ModifierKind.Variant), "Голема", "50" }) dialogs.Texts.Enqueue(answer);
        Assert.True(await editing.AddGroupAsync(this));
        var group = Assert.Single((await store.GetAsync()).Groups);
        Assert.True(await editing.AddOptionAsync(this, group));
        Assert.True(await editing.AddTargetProductAsync(this, group));
        var setup = await store.GetAsync();
        // The group is re-read from the store so its options include the one just added.
        group = setup.Groups[0];
        Assert.Equal("+50.00", ModifiersEditing.PriceText(group, Assert.Single(group.Options)));
        // A target of kind "p" with the pizza's id records the group's attachment to that product.
        Assert.Contains(setup.Targets, t => t.Kind == "p" && t.ObjectId == pizza.Id);

        Assert.Equal(pizza.Id, await editing.AddComboAsync(this, setup));
        // With picked switched to the juice, the component added next is the juice, and the queued
        // "2" becomes its quantity.
        picked = juice;
        dialogs.Texts.Enqueue("2");
        Assert.True(await editing.AddComponentAsync(this, setup, pizza.Id));
        Assert.Equal(2, Assert.Single((await store.GetAsync()).ComboOf(pizza.Id)).Quantity.Value);
        // A ModifiersEditing built with a null editor returns false instead of adding a target.
        Assert.False(await new ModifiersEditing(null, masterData, dialogs, () => Task.FromResult<ProductInfo?>(juice)).AddTargetProductAsync(this, group));
    });
}
