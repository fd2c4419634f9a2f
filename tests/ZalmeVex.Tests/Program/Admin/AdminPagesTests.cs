/*
 * Avalonia headless tests of admin pages: the requeue of a refused document on the ERP documents
 * list, the ERP connection page against ErpStub, the licence-terms gate, and picture shrinking for
 * product buttons. ShowLayer and UntilAsync are shared helpers that other admin test classes also
 * call. Each test shows a window hosting a DialogLayer, fires page buttons, and pumps the
 * dispatcher until the page reacts.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Admin;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Data.Stores;
using ZalmeVex.Tests.CoreServices;
using ZalmeVex.Tests.Till.Admin;
using ZalmeVex.Till;

namespace ZalmeVex.Tests.Program.Admin;

/// <summary>
/// Sharing TillServicesTests' collection stops these tests from running in parallel with it, since
/// they replace the static DialogLayer.Current.
/// </summary>
[Collection(nameof(ZalmeVex.Tests.Till.TillServicesTests))]
public sealed class AdminPagesTests
{
    /// <summary>A window whose dialog layer is the one dialogs open on, as MainWindow's is.</summary>
    internal static DialogLayer ShowLayer()
    {
        // The layer is set as the static Current through reflection so that ShowAsync and the
        // dialogs open on it; each call replaces the previous one.
        var layer = new DialogLayer();
        typeof(DialogLayer).GetProperty(nameof(DialogLayer.Current))!.SetValue(null, layer);
        // The window is shown so the layer sits in a live visual tree; 1280 × 800 gives pages room
        // to lay out.
        new Window { Width = 1280, Height = 800, Content = layer }.Show();
        return layer;
    }

    /// <summary>Lets the dispatcher run until <paramref name="done"/> holds (or about two seconds pass).</summary>
    internal static async Task UntilAsync(Func<bool> done)
    {
        // 200 rounds of 10 ms come to about two seconds. The method returns quietly on timeout, so
        // callers assert afterwards.
        for (var i = 0; i < 200 && !done(); i++)
        {
            // The headless dispatcher runs queued UI work only when it is pumped, so each round
            // drains it before waiting.
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
    }

    [AvaloniaFact]
    public async Task ErpDocuments_ListWhatWasSentAndPutARefusedOneBackInTheQueue()
    {
        await using var db = await ServiceDb.CreateAsync();
        var refused = Guid.NewGuid();
        // Two outbox rows are seeded: a sent Document with an ERP id, and a rejected Customer with
        // three attempts and an error.
        await db.Bridge.ExecuteAsync(
            """
            INSERT INTO outbox (id, entity_type, entity_id, status, created_at, attempts, last_error, erp_id) VALUES
              (@sent, 'Document', 'd1', 'Sent', '2026-07-15 10:00:00', 1, NULL, 'ERP-7'),
              (@refused, 'Customer', 'c1', 'Rejected', '2026-07-15 11:00:00', 3, 'ЕДБ не постои', NULL);
            """,
            new Dictionary<string, object?> { ["sent"] = Guid.NewGuid(), ["refused"] = refused });
        // The page needs only IDbBridge from the services.
        var services = new ServiceCollection().AddSingleton<IDbBridge>(db.Bridge).BuildServiceProvider();
        var page = new ErpDocumentsPage(new AdminContext(services, new UserInfo(1, "admin", "Админ", true, true), new ScriptedDialogs()));
        // ShowAsync completes only when the page closes, so its task is discarded.
        _ = ShowLayer().ShowAsync(page);
        var list = page.GetLogicalDescendants().OfType<CatalogueList>().Single();
        // The list loads asynchronously, so the test pumps until both rows appear.
        await UntilAsync(() => list.Count == 2);
        Assert.Equal(2, list.Count);

        // The test expects the first row to be the refused one: the resend button must be enabled
        // for it, and that row's status is what changes.
        list.Select(0);
        var again = page.GetLogicalDescendants().OfType<Tap>().Single(t => t.Label == "Испрати повторно");
        Assert.True(again.Enabled);
        again.Fire();
        // The button turning disabled marks the end of the requeue.
        await UntilAsync(() => !again.Enabled);

        var row = (await db.Bridge.QueryAsync("SELECT status, attempts FROM outbox WHERE id = @id",
            new Dictionary<string, object?> { ["id"] = refused })).Single!;
        Assert.Equal("Pending", row.GetString("status"));
        // The requeue resets attempts from 3 to 0 as well as the status.
        Assert.Equal(0, row.GetInt64("attempts"));
    }

    [AvaloniaFact]
    public Task ErpPage_ConnectsToTheStandInAndSaysSoOnThePage() => TillHost.RunAsync(async sp =>
    {
        const string key = "ABCD-EFGH-JKMN";
        await using var erp = ZalmeVex.Stubs.Erp.ErpStub.Create(["--urls", "http://127.0.0.1:0", "--Key", key]);
        await erp.StartAsync();
        // The key is stored under ErpOptions.KeyKey so the page connects with the same key the
        // stub was started with.
        await sp.GetRequiredService<ISettingsStore>().SetAsync(ZalmeVex.Erp.ErpOptions.KeyKey, key);
        var dialogs = new ScriptedDialogs();
        // The stub serves plain HTTP, so HTTP must be allowed before connecting.
        await new ErpConnection(sp, dialogs).SetAllowHttpAsync(true);
        var page = new ErpPage(new AdminContext(sp, new UserInfo(1, "admin", "Админ", true, true), dialogs));
        _ = ShowLayer().ShowAsync(page);
        // The page first shows its not-connected state, which proves it has finished loading
        // before the URL is typed.
        await UntilAsync(() => page.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text?.StartsWith("Не е поврзана") == true));

        // The probe's answer and the question come back to the page's own thread.
        page.GetLogicalDescendants().OfType<TextBox>().First().Text = erp.Urls.First();
        page.GetLogicalDescendants().OfType<Tap>().Single(t => t.Label == "Поврзи").Fire();
        // There are up to five rounds of UntilAsync, about ten seconds, waiting for the disconnect
        // button that appears once connected.
        for (var i = 0; i < 5 && !page.GetLogicalDescendants().OfType<Tap>().Any(t => t.Label == "Откачи"); i++)
            await UntilAsync(() => page.GetLogicalDescendants().OfType<Tap>().Any(t => t.Label == "Откачи"));
        Assert.Contains(page.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text?.StartsWith("Поврзана со") == true);
        Assert.Contains(page.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text?.Contains("ERP stand-in") == true);
    });

    [AvaloniaFact]
    public async Task LicenceTerms_AreShownUntilTheBoxIsTickedAndAcceptedThenNotAgain()
    {
        await using var db = await ServiceDb.CreateAsync();
        var services = new ServiceCollection()
            .AddSingleton<ISettingsStore>(new SqliteSettingsStore(db.Bridge))
            .AddSingleton<IClock>(new TestClock()).BuildServiceProvider();
        var layer = ShowLayer();

        // The first call opens the dialog, and its task stays open until the terms are accepted.
        var first = LicenceTermsDialog.EnsureAcceptedAsync(services);
        await UntilAsync(() => layer.IsOpen);
        var dialog = layer.GetVisualDescendants().OfType<LicenceTermsDialog>().Single();
        layer.OnKey(Key.Enter);
        await UntilAsync(() => first.IsCompleted);
        // Enter with the box unticked does not accept, so after about two seconds of pumping the
        // task is still open.
        Assert.False(first.IsCompleted);

        dialog.GetVisualDescendants().OfType<CheckBox>().Single().IsChecked = true;
        layer.OnKey(Key.Enter);
        Assert.True(await first.WaitAsync(TimeSpan.FromSeconds(5)));
        // Acceptance was saved through the settings store, so a second call returns true at once
        // and opens nothing.
        Assert.True(await LicenceTermsDialog.EnsureAcceptedAsync(services));
        Assert.False(layer.IsOpen);
    }

    [AvaloniaFact]
    public void ProductsPictureMaker_ShrinksAPictureToTheButtonSizeKeepingItsShape()
    {
        // A blank 1024 × 512 image, saved to a stream, gives the maker real encoded picture bytes.
        using var wide = new WriteableBitmap(new PixelSize(1024, 512), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        using var file = new MemoryStream();
        wide.Save(file);

        using var button = new Bitmap(new MemoryStream(ProductsPictureMaker.FromBytes(file.ToArray())));

        // The 2:1 shape is kept: the width is cut to 256 and the height scales to 128.
        Assert.Equal(new PixelSize(256, 128), button.PixelSize);
        // Three arbitrary bytes are not a picture, so the maker throws.
        Assert.ThrowsAny<Exception>(() => ProductsPictureMaker.FromBytes([1, 2, 3]));
    }
}
