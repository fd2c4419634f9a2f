/*
 * Drives the product list dialog headless over a freshly seeded demo database. It waits for the
 * seeded product names to render, types a prefix into the dialog's only text box to narrow the
 * list, then presses Enter and expects the one remaining product back from the task that ShowAsync
 * returned.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Data.Stores;
using ZalmeVex.Tests.CoreServices;
using static ZalmeVex.Tests.Program.Admin.AdminPagesTests;

namespace ZalmeVex.Tests.Program.Pages;

public sealed class CataloguePagesTests
{
    [AvaloniaFact]
    public async Task ProductList_OnTheDemoDatabase_ListsTheProductsNarrowsAsTypedAndPicksWithEnter()
    {
        await using var db = await ServiceDb.CreateAsync();
        await DemoData.SeedIfEmptyAsync(db.Bridge, new UuidV7Generator());
        var layer = ShowLayer();

        var picked = layer.ShowAsync(new ProductListDialog(new SqliteMasterDataStore(db.Bridge), string.Empty));
        // Reads every rendered TextBlock again on each call, so the polled checks see the list as
        // it stands after each asynchronous refresh; a null Text becomes empty so Contains never
        // meets null.
        string[] Shown() => layer.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? string.Empty).ToArray();
        await UntilAsync(() => Shown().Contains("Капучино"));
        Assert.Contains("Еспресо", Shown());
        Assert.Contains("Турско кафе", Shown());

        layer.GetVisualDescendants().OfType<TextBox>().Single().Text = "Капу";
        // Waits for the filter to drop the other names before pressing Enter, so Enter acts on the
        // narrowed list.
        await UntilAsync(() => !Shown().Contains("Еспресо"));
        Assert.DoesNotContain("Еспресо", Shown());
        layer.OnKey(Key.Enter);

        Assert.Equal("Капучино", (await picked.WaitAsync(TimeSpan.FromSeconds(5)))?.Name);
    }
}
