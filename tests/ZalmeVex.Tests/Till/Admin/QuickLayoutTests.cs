/*
 * Creates two products, then uses QuickLayoutEditing to add both as quick-sale keys by typed code,
 * reorder them, colour one and save. A second editor from the local Editing factory loads the
 * saved layout to show it persisted in that order and colour. The picker callback passed to
 * AddAsync always returns null.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Till;

namespace ZalmeVex.Tests.Till.Admin;

[Collection(nameof(TillServicesTests))]
public sealed class QuickLayoutTests
{
    [Fact]
    public Task QuickSaleKeysAreAddedOrderedAndSavedForThisTill() => TillHost.RunAsync(async sp =>
    {
        var catalog = sp.GetRequiredService<ICatalogEditor>();
        foreach (var (code, name) in new[] { ("801", "Кафе"), ("802", "Чај") })
            await catalog.CreateProductAsync(new CatalogDraft(code, name, name, null, "ком", Money.FromDecimal(80), VatGroup.A, Percent.FromDecimal(18), false));
        QuickLayoutEditing Editing() => new(sp.GetRequiredService<IQuickLayoutStore>(), sp.GetRequiredService<IMasterDataStore>(),
            sp.GetRequiredService<ProductLookup>(), sp.GetRequiredService<TerminalSettings>(), sp.GetRequiredService<ISettingsStore>());
        var editing = Editing();
        await editing.LoadAsync();
        var dialogs = new ScriptedDialogs();
        dialogs.Texts.Enqueue("801");
        dialogs.Texts.Enqueue("802");
        // AddAsync returns the new key's index: 0 for code 801, then 1 for 802.
        Assert.Equal(0, await editing.AddAsync(dialogs, this, (_, _) => Task.FromResult<ProductInfo?>(null)));
        Assert.Equal(1, await editing.AddAsync(dialogs, this, (_, _) => Task.FromResult<ProductInfo?>(null)));
        // Moving index 1 up by one returns its new index 0, giving tea then coffee; moving index 0
        // up returns null because nothing is above it.
        Assert.Equal(0, editing.MoveSelected(1, -1));
        Assert.Null(editing.MoveSelected(0, -1));
        // Index 0 is now the tea key, so the reloaded first row carries this colour.
        editing.SetColour(0, "#1565C0");
        await editing.SaveAsync(null);

        var again = Editing();
        await again.LoadAsync();
        var rows = await again.RowsAsync();
        Assert.Equal(["Чај", "Кафе"], rows.Select(r => r.Caption));
        Assert.Equal("#1565C0", rows[0].Colour);
    });
}
