/*
 * Lets staff turn products off for the current business day and back on, using two lists. The left
 * list holds every active product, filtered by the search box, and the right list holds the
 * turned-off ones. The product list is read from master data on each attach, while the off set is
 * read from the SoldOut service at each refresh, so both lists are rebuilt after every change.
 * Buttons and row activation all go through TurnAsync, whose flag picks which list supplies the
 * product and which way the change goes. The resulting text is shown as a toast.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Admin;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;
namespace ZalmeVex.Avalonia.Dialogs;

/// <summary>
/// „Нема денес” — артиклите се исклучуваат за тековниот работен ден и се враќаат назад.
/// </summary>
public sealed class SoldOutPage : PageDialog
{
    private readonly AdminContext _context;
    private readonly IMasterDataStore _masterData;
    private readonly Core.Application.SoldOut _soldOut;
    private readonly TextBox _search = new() { FontSize = 16, Height = 42, PlaceholderText = "Барај артикл…", VerticalContentAlignment = VerticalAlignment.Center, Margin = new global::Avalonia.Thickness(0, 0, 0, 8) };
    private readonly CatalogueList _products = new(new CatalogueColumn(string.Empty, "*"));   // активните артикли
    private readonly CatalogueList _off = new(new CatalogueColumn(string.Empty, "*"));        // тековно исклучените
    /// <summary>
    /// Holds every product once LoadAsync has run; until then it is empty, so both lists start
    /// empty.
    /// </summary>
    private IReadOnlyList<ProductInfo> _all = Array.Empty<ProductInfo>();

    public SoldOutPage(AdminContext context)
        : base("Нема денес (86)", 900, 680)
    {
        ArgumentNullException.ThrowIfNull(context);
        _context = context;
        _masterData = context.Services.GetRequiredService<IMasterDataStore>();
        _soldOut = context.Services.GetRequiredService<Core.Application.SoldOut>();
        var help = new TextBlock
        {
            Text = "Исклучен артикл е засивен на нарачката и не може да се додаде на сметка, ни со шифра ни со баркод. Утре, со новиот работен ден, повторно е вклучен сам.",
            FontSize = 14, Foreground = Ui.Muted, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap, Margin = new global::Avalonia.Thickness(0, 0, 0, 10),
        };
        // Only the left list depends on the search text, so only that list is refilled while
        // typing.
        _search.TextChanged += (_, _) => ShowProducts();
        // Activating a row does the same as the matching button; the returned task is discarded
        // because this handler cannot await it.
        _products.Activated += () => _ = TurnAsync(true);
        _off.Activated += () => _ = TurnAsync(false);
        var off = new Tap("Исклучи за денес →", kind: TapKind.Danger) { Height = 56, Margin = new global::Avalonia.Thickness(0, 8, 0, 0) };
        off.Click += async (_, _) => await TurnAsync(true);
        var back = new Tap("← Врати", kind: TapKind.Ok) { Height = 56, Margin = new global::Avalonia.Thickness(0, 8, 0, 0) };
        back.Click += async (_, _) => await TurnAsync(false);

        var left = new DockPanel { Margin = new global::Avalonia.Thickness(0, 0, 8, 0) };
        var leftHead = Head("Сите артикли");
        DockPanel.SetDock(leftHead, Dock.Top);
        DockPanel.SetDock(_search, Dock.Top);
        DockPanel.SetDock(off, Dock.Bottom);
        // The docked children are added first so that _products, added last, fills the rest of the
        // panel, because DockPanel fills its last child by default.
        left.Children.Add(leftHead); left.Children.Add(_search); left.Children.Add(off); left.Children.Add(_products);

        var right = new DockPanel { Width = 340, Margin = new global::Avalonia.Thickness(8, 0, 0, 0) };
        var rightHead = Head("Исклучени денес");
        DockPanel.SetDock(rightHead, Dock.Top);
        DockPanel.SetDock(back, Dock.Bottom);
        // Same order here: _off goes last so it fills the space between the heading and the
        // button.
        right.Children.Add(rightHead); right.Children.Add(back); right.Children.Add(_off);

        var body = new DockPanel();
        DockPanel.SetDock(help, Dock.Top);
        body.Children.Add(help);
        DockPanel.SetDock(right, Dock.Right);
        body.Children.Add(right);
        // The left panel goes last so it takes all the width the fixed-width right panel does not
        // use.
        body.Children.Add(left);
        Body = body;
        // Runs on every attach, reloading the products and refreshing both lists.
        AttachedToVisualTree += async (_, _) => await LoadAsync();
    }

    private static TextBlock Head(string text) => new() { Text = text, FontSize = 14, FontWeight = global::Avalonia.Media.FontWeight.Bold, Foreground = Ui.Muted, Margin = new global::Avalonia.Thickness(0, 0, 0, 6) };

    private async Task LoadAsync()
    {
        _all = await SoldOutEditing.AllProductsAsync(_masterData);
        ShowProducts();
        ShowOff();
        // Focus is posted to the dispatcher so it runs after the current UI work, once the lists
        // are already filled.
        Dispatcher.UIThread.Post(() => _search.Focus());
    }

    /// <summary>
    /// Each row is tagged with its ProductInfo, which TurnAsync reads back through SelectedTag.
    /// </summary>
    private void ShowProducts() => _products.SetRows(SoldOutEditing.StillOn(_all, _soldOut.Off, _search.Text)
        .Select(p => new CatalogueRow(p, new[] { SoldOutEditing.RowText(p) })));

    /// <summary>
    /// Tagged the same way; red ink marks these products as off.
    /// </summary>
    private void ShowOff() => _off.SetRows(SoldOutEditing.TurnedOff(_all, _soldOut.Off)
        .Select(p => new CatalogueRow(p, new[] { SoldOutEditing.RowText(p) }, Ink: Ui.Red)));

    private async Task TurnAsync(bool off)
    {
        // off=true takes the product from the active list and false takes it from the off list;
        // with nothing selected it returns without a toast.
        if ((off ? _products : _off).SelectedTag is not ProductInfo product) return;
        // The audit log is resolved with GetService, so it may be null, and it is passed on as is.
        var message = await SoldOutEditing.TurnAsync(_soldOut, _context.Services.GetService<IAuditLog>(), _context.User, product, off);
        // Both lists are rebuilt because the product has moved from one to the other.
        ShowProducts();
        ShowOff();
        _context.Dialogs.Toast(this, message);
    }
}
