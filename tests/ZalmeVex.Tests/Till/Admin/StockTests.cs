/*
 * Tests both stock documents on the TillHost services. A product priced 60 is created and written
 * off, and the write-off is saved as a closed WriteOff document. Then a stock take is started,
 * abandoned without saving, and resumed by a second session. The resumed session gets the same
 * document, merges the counts into one row and saves it closed, leaving no open stock take.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;

namespace ZalmeVex.Tests.Till.Admin;

[Collection(nameof(TillServicesTests))]
public sealed class StockTests
{
    [Fact]
    public Task AStockTakeAndAWriteOffAreSavedAsDocuments() => TillHost.RunAsync(async sp =>
    {
        var user = new UserInfo(1, "boss", "Шеф", true, true);
        await sp.GetRequiredService<ICatalogEditor>().CreateProductAsync(new CatalogDraft("701", "Сок", "Сок", null, "ком",
            Money.FromDecimal(60), VatGroup.A, Percent.FromDecimal(18), false));
        var masterData = sp.GetRequiredService<IMasterDataStore>();
        var sales = sp.GetRequiredService<SalesService>();
        var documents = sp.GetRequiredService<IDocumentStore>();
        var dialogs = new ScriptedDialogs();

        var writeOff = new WriteOffSession(masterData, sales, user);
        await writeOff.OpenAsync();
        // An empty write-off cannot be saved.
        Assert.False(writeOff.CanSave);
        var juice = await writeOff.FindTypedAsync("701");
        // ReadQuantity takes a comma as the decimal mark: 2,5 × 60 = 150, which is 15000 minor
        // units.
        await writeOff.AddAsync(juice!, WriteOffSession.ReadQuantity("2,5"));
        Assert.Equal(15000, writeOff.Total.Minor);
        var number = await writeOff.SaveAsync(dialogs, this);
        Assert.NotNull(number);
        var closed = await documents.GetAsync(writeOff.Document!.Id);
        Assert.Equal((DocumentKind.WriteOff, DocumentStatus.Closed), (closed!.Kind, closed.Status));
        // Cancelling after the save leaves the closed document as it was.
        await writeOff.CancelAsync(); // a saved write-off stays saved

        // A count left open is resumed; a second count of the same product adds to it.
        var first = new StockTakeSession(masterData, sales, user);
        await first.StartOrResumeAsync(dialogs, this);
        await first.AddAsync(juice!, 3);
        // TakeAbandoned returns null here, and the document stays open for the next session to
        // resume.
        Assert.Null(first.TakeAbandoned());
        var take = new StockTakeSession(masterData, sales, user);
        await take.StartOrResumeAsync(dialogs, this);
        Assert.Equal(first.Document!.Id, take.Document!.Id);
        await take.AddAsync(juice!, 1);
        var row = Assert.Single(take.Rows);
        // The first session counted 3 and the resumed one 1; they land on one row counting 4.
        Assert.Equal(4, row.Counted);
        var saved = await take.SaveAsync(dialogs, this);
        Assert.Single(saved!);
        Assert.Equal(DocumentStatus.Closed, (await documents.GetAsync(take.Document.Id))!.Status);
        // With the take saved, FindOpenStockTakeAsync finds nothing.
        Assert.Null(await sales.FindOpenStockTakeAsync());
    });
}
