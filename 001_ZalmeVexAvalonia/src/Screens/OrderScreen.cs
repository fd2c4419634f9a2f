using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.GuestScreen;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Till;
using Serilog;

namespace ZalmeVex.Avalonia.Screens;

/// <summary>The sale screen: the product choice on the left and the open bill with its F-keys on the right.</summary>
/// <remarks>
/// It serves both a direct sale and a table instead of being two screens: the buttons <b>Потврди нарачка</b>,
/// <b>Уште една тура</b> and <b>Сметка за маса</b> are shown for a table only, and <b>Сторно сметка</b> for a
/// direct sale only.
/// </remarks>
public sealed class OrderScreen : Grid, IKeyed
{
    private readonly IServiceProvider _services;
    private readonly IMasterDataStore _masterData;
    private readonly OrderController _order;
    private readonly ITillDialogs _dialogs;
    private readonly ImageStore _images;
    private readonly UserInfo _user;
    private readonly bool _table;

    private readonly StackPanel _groups;
    private readonly WrapPanel _products;
    private readonly GuestStrip _guests;
    private readonly OrderGuests _guestsOnBill;
    private readonly BillTabs _parts;
    private readonly ScrollViewer _productsView;
    private readonly BillPanel _bill;
    private readonly Dictionary<string, Tap> _keys = new();
    private readonly Dictionary<string, Func<Task>> _actions = new();
    private readonly List<string> _more = new();

    private long? _groupId;
    private bool _favourites;
    private bool _others;
    private bool _busy;
    private bool _left;

    /// <summary>По еден запис на вработен.</summary>
    private Dictionary<long, (bool Favourites, bool Others, long? GroupId)> LastGroup =>
        LastGroups.GetOrCreateValue(_services);

    /// <summary>
    /// The table is keyed weakly by the service provider, so each provider keeps its own per-user
    /// last choice. The entries go away with the provider, and the choice outlives any one screen.
    /// </summary>
    private static readonly ConditionalWeakTable<IServiceProvider, Dictionary<long, (bool Favourites, bool Others, long? GroupId)>>
        LastGroups = new();

    /// <summary>Raised once the sale has been left.</summary>
    public event Action? Done;

    /// <summary>The sale of <paramref name="document"/> for <paramref name="user"/>, with the till's own services.</summary>
    public OrderScreen(IServiceProvider services, UserInfo user, Document document)
        : this(services, services.GetRequiredService<IMasterDataStore>(),
            new OrderController(services.GetRequiredService<SalesService>(), services, user, document) { AskModifiers = ModifierDialog.AskAsync },
            services.GetRequiredService<ITillDialogs>(), new ImageStore(AppPaths.ImagesFolder), user)
    {
    }

    public OrderScreen(
        IServiceProvider services, IMasterDataStore masterData, OrderController order, ITillDialogs dialogs,
        ImageStore images, UserInfo user)
    {
        _services = services;
        _masterData = masterData;
        _order = order;
        _dialogs = dialogs;
        _images = images;
        _user = user;
        _table = order.Document.DocumentType == DocumentCatalog.TableOrder;

        _groups = new StackPanel { Width = 176, Spacing = 6 };
        _products = new WrapPanel { Margin = new Thickness(4) };
        _guests = new GuestStrip();
        _guestsOnBill = new OrderGuests(services, order, dialogs, _bill = new BillPanel(), _guests);
        _bill.LineDoubleTapped += line => Run(ChangeQuantityAsync);
        _parts = new BillTabs(id => Run(() => ShowPartAsync(id)), dialogs.Toast);

        DockPanel left = new() { Background = Ui.White };
        _productsView = new ScrollViewer
        {
            Content = _products,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        ScrollViewer groupsView = new() { Width = 516, Content = _groups, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto };
        DockPanel.SetDock(groupsView, Dock.Left);
        left.Children.Add(groupsView);
        left.Children.Add(_productsView);

        Control right = BillSide();
        ColumnDefinitions = new ColumnDefinitions("*,Auto");
        Grid.SetColumn(right, 1);
        Children.Add(left);
        Children.Add(right);
        // The start is posted, so it runs after attachment has finished and layout has had a
        // chance to size the product panel. That size is what FavouritesThatFit reads.
        AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(() => Run(StartAsync));
    }

    private Control BillSide()
    {
        DockPanel side = new() { Background = Ui.White };
        DockPanel.SetDock(_parts, Dock.Top);
        side.Children.Add(_parts);
        DockPanel.SetDock(_guests, Dock.Top);
        side.Children.Add(_guests);
        UniformGrid grid = new() { Columns = 2, Margin = new Thickness(6) };

        // The key name is both the F-key label and the lookup into _keys and _actions. OnKey,
        // ShowBill, ShowAccessAsync and MoreAsync all index by it, so every key must be registered
        // here even when hidden. A shown key with more set goes to «Повеќе…» instead of the grid.
        void Key(string key, string text, TapKind kind, Func<Task> action, bool shown = true, bool more = false)
        {
            // «Попуст на сметка» and «Повеќе…» show no shortcut key in the corner.
            Tap tap = new(text, key is "BD" or "More" ? null : key, kind, null, 16) { Margin = new Thickness(4), Height = 66, IsVisible = shown };
            tap.Click += (_, _) => Run(action);
            _keys[key] = tap; _actions[key] = action;
            if (shown && more) _more.Add(key);
            else if (shown) grid.Children.Add(tap);
        }

        Key("F2", "Количина", TapKind.Action, ChangeQuantityAsync);
        Key("F4", "Избриши", TapKind.Danger, RemoveLineAsync);
        Key("F3", "Попуст", TapKind.Action, ApplyDiscountAsync, more: true);
        Key("BD", "Попуст на сметка", TapKind.Action, ApplyBillDiscountAsync, more: true);
        Key("F6", "Раздели", TapKind.Action, SplitAsync, more: true);
        Key("F8", "Купувач", TapKind.Action, ChooseCustomerAsync, more: true);
        Key("F11", "Уште една тура", TapKind.Action, RepeatLastRoundAsync, shown: _table);
        Key("More", "Повеќе…", TapKind.Action, MoreAsync);
        Key("F9", "Сметка за маса", TapKind.Action, PrintPreBillAsync, shown: _table, more: true);
        Key("F7", "Сторно сметка", TapKind.Danger, ToggleVoidAsync, shown: !_table);
        Key("F5", "Потврди нарачка", TapKind.Confirm, ConfirmRoundAsync, shown: _table);
        Key("F12", "Плати", TapKind.Pay, PayAsync);
        Key("Esc", "Назад", TapKind.Action, BackAsync);
        Key("F10", "Белешка", TapKind.Action, SetCommentAsync, shown: _table, more: true);
        DockPanel.SetDock(grid, Dock.Bottom);
        side.Children.Add(grid);
        side.Children.Add(_bill);
        return side;
    }

    // ----- lifecycle ----------------------------------------------------

    /// <summary>Every action the till can ask for passes through here once, and only one runs at a time.
    /// A <see cref="InvalidOperationException"/> is an answer, not a fault — its message is shown;
    /// anything else is logged and shown as an error.</summary>
    private async Task Run(Func<Task> action)
    {
        // Actions are dropped, not queued: a tap or key press that arrives while another action is
        // awaiting, or after the sale was left, does nothing.
        if (_busy || _left) return;
        _busy = true;
        try { await action(); }
        catch (InvalidOperationException ex) { await _dialogs.InformAsync(this, ex.Message); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Log.Error(ex, "Order screen action failed");
            await _dialogs.InformAsync(this, "Настана грешка:\n\n" + ex.Message);
        }
        finally { _busy = false; }
    }

    private async Task StartAsync()
    {
        ShowKind();
        await LoadGroupsAsync();
        await ShowPartsAsync();
        await ShowAccessAsync();
        await _order.OfferFailedSlipsAsync(this);
    }

    /// <summary>The groups column: Favourites first when there are any, then the groups shown in sale, then
    /// «Други» when hidden groups have products. The user's last choice is restored while it is still on offer.</summary>
    private async Task LoadGroupsAsync()
    {
        IReadOnlyList<ProductGroupInfo> groups = await _masterData.GetGroupsAsync();
        _groups.Children.Clear();

        var favs = await FavouritesAsync();
        if (favs is { Count: > 0 })
        {
            _groups.Children.Add(GroupTile("★ Омилени", Ui.Blue, null, () => Choose(true, false, null)));
            _favourites = true;
        }
        var visible = groups.Where(g => g.ShowInSale).ToList();
        foreach (ProductGroupInfo group in visible)
        {
            _groups.Children.Add(GroupTile(
                group.Name, Colour(group.Color), _images.ForGroup(group.Id),
                () => Choose(false, false, group.Id), group.Id));
        }
        bool others = (await _masterData.GetProductsOfHiddenGroupsAsync()).Count > 0;
        if (others)
            _groups.Children.Add(GroupTile("Други", Ui.Blue, null, () => Choose(false, true, null), -1L));
        // «Други» is preselected only when there are no favourites and no visible groups.
        // Otherwise the first visible group is chosen, and favourites win over both. When nothing
        // is on offer at all, every flag stays off and no products are loaded.
        _others = !_favourites && visible.Count == 0 && others;
        _groupId = !_favourites && !_others && visible.Count > 0 ? visible[0].Id : null;

        // The saved choice is restored only while its target still exists. Favourites need
        // favourites today, «Други» needs hidden-group products, and a group id must still be
        // among the visible groups. Otherwise the default picked above stands.
        if (LastGroup.TryGetValue(_user.Id, out var last) &&
            (last.Favourites ? _favourites : last.Others ? others : visible.Any(g => g.Id == last.GroupId)))
        {
            (_favourites, _others, _groupId) = last;
        }
        await LoadProductsAsync();
        ShowBill();
    }

    private Task Choose(bool favourites, bool others, long? groupId)
    {
        _favourites = favourites; _others = others; _groupId = groupId;
        LastGroup[_user.Id] = (favourites, others, groupId);
        return LoadProductsAsync();
    }

    private Tap GroupTile(string name, IBrush colour, global::Avalonia.Media.Imaging.Bitmap? picture,
        Func<Task> choose, long? id = null)
    {
        Control title = new TextBlock { Text = name, FontSize = 16, FontWeight = FontWeight.Bold,
            Foreground = Ui.White, TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center };
        if (picture is not null)
        {
            var image = new global::Avalonia.Controls.Image { Source = picture, Width = 44, Height = 44, Margin = new Thickness(6) };
            DockPanel.SetDock(image, Dock.Left);
            title = new DockPanel { Children = { image, title } };
        }
        Tap tile = new(title, TapKind.Group, colour) { Height = 62, Tag = id };
        tile.Click += (_, _) => Run(choose);
        return tile;
    }

    /// <summary>As many favourites as fill the product panel, between 6 and 24; 18 while the panel has no size yet.</summary>
    private int FavouritesThatFit()
    {
        Size panel = _productsView.Bounds.Size;
        // Before the first layout the bounds are zero, so a fixed 18 is used instead of a count
        // that would come out as 1.
        if (panel.Width < 1 || panel.Height < 1) return 18;
        const double width = 166, height = 132, margin = 12;
        // Example: a 900×600 panel with a margin of 4 on each side gives (900-8)/178 = 5 columns
        // and (600-8)/144 = 4 rows. That makes 20 favourites, which is then clamped to the range
        // 6–24.
        int columns = Math.Max(1, (int)((panel.Width - _products.Margin.Left - _products.Margin.Right) / (width + margin)));
        int rows = Math.Max(1, (int)((panel.Height - _products.Margin.Top - _products.Margin.Bottom) / (height + margin)));
        return Math.Clamp(columns * rows, 6, 24);
    }

    private async Task<IReadOnlyList<ProductInfo>?> FavouritesAsync()
    {
        // Favourites are optional. Without the service or the terminal settings the list is simply
        // empty, and the Favourites tile is not offered.
        if (_services.GetService<IFavouriteProducts>() is null || _services.GetService<TerminalSettings>() is null)
            return Array.Empty<ProductInfo>();

        IReadOnlyList<long> ids = await _services.GetRequiredService<IFavouriteProducts>().GetAsync(
            _services.GetRequiredService<TerminalSettings>().Id, _order.Document.BusinessDate, FavouritesThatFit());
        var products = new List<ProductInfo>(ids.Count);
        // Ids whose product is no longer in master data are skipped, so the list can be shorter
        // than asked.
        foreach (long id in ids)
        {
            ProductInfo? product = await _masterData.GetProductAsync(id);
            if (product is not null) products.Add(product);
        }
        return products;
    }

    private async Task LoadProductsAsync()
    {
        if (!_favourites && !_others && _groupId is null) return;

        var source = _favourites ? await FavouritesAsync()
            : _others
                ? await _masterData.GetProductsOfHiddenGroupsAsync()
                : await _masterData.GetProductsOfGroupAsync(_groupId!.Value);

        var happyHour = _services.GetService<HappyHour>();
        var soldOut = _services.GetService<SoldOut>();
        _products.Children.Clear();
        foreach (var product in source!)
            _products.Children.Add(ProductTile(product,
                (happyHour?.PriceNow(product) ?? product.Price).Amount, soldOut?.IsOff(product.Id) == true));

        foreach (Tap tile in _groups.Children.OfType<Tap>())
        {
            // Tile tags tell the kinds apart. A null tag is Favourites, -1 is «Други», and any
            // other long is a group id. So a real group with id -1 would be taken for «Други».
            bool selected = tile.Tag switch
            {
                null => _favourites,
                long id when id == -1L => _others,
                long id => !_favourites && !_others && id == _groupId,
                _ => false,
            };
            tile.BorderBrush = selected ? Ui.Ink : null;
            tile.BorderThickness = new Thickness(selected ? 3 : 1);
        }
    }

    /// <summary>One product tile: the colour strip on top, the price at the bottom, the picture where the
    /// catalog has one, and the short name in the middle.</summary>
    private Tap ProductTile(ProductInfo product, decimal price, bool soldOut)
    {
        DockPanel tile = new();
        Border strip = new() { Height = 6, Background = Colour(product.ButtonColor ?? product.GroupColor) };
        DockPanel.SetDock(strip, Dock.Top);
        tile.Children.Add(strip);
        TextBlock priceText = new() { Text = Core.Domain.MoneyText.Format(price),
            FontSize = 15, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 10), Foreground = Ui.Ink };
        DockPanel.SetDock(priceText, Dock.Bottom);
        tile.Children.Add(priceText);
        var picture = _images.ForProduct(product.Id);
        if (picture is not null)
        {
            var image = new global::Avalonia.Controls.Image
            { Source = picture, Height = 58, Margin = new Thickness(0, 6, 0, 0) };
            DockPanel.SetDock(image, Dock.Top);
            tile.Children.Add(image);
        }
        tile.Children.Add(new TextBlock { Text = string.IsNullOrEmpty(product.ShortName) ? product.Name : product.ShortName,
            FontSize = 15, FontWeight = FontWeight.Bold, Foreground = Ui.Ink,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });

        Tap tapTile = new(soldOut ? OrderTiles.SoldOut(tile) : tile, TapKind.Product, null)
        {
            Width = 166, Height = 132, Margin = new Thickness(6),
            Enabled = _order.MayServe,
        };
        tapTile.Click += (_, _) => Run(() => AddAndChooseAsync(product));
        return tapTile;
    }

    /// <summary>The brush of a colour setting; an empty one gives blue.</summary>
    /// <remarks>A value that is not a colour falls back to blue rather than taking the till down.</remarks>
    private static IBrush Colour(string? html)
    {
        try { return string.IsNullOrWhiteSpace(html) ? Ui.Blue : Ui.Brush(html.Trim()); }
        catch (FormatException) { return Ui.Blue; }
    }

    // ----- the bill -----------------------------------------------------

    private void ShowBill()
    {
        _bill.SetLines(_order.Lines(), _order.Total, _order.AmountToPay);
        AvaloniaGuestScreen.ShowBill(_order.Document);
        _guestsOnBill.Show();
        // F5 is usable only while a round waits to be sent. F11 is usable only when nothing is
        // pending, so a repeat cannot pile onto an unsent round.
        _keys["F5"].Enabled = _table && _order.MayServe && _order.HasPendingRound;
        _keys["F11"].Enabled = _table && _order.MayServe && !_order.HasPendingRound;
        _keys["F9"].Enabled = _table && _order.MayServe;
    }

    private void ShowKind()
    {
        bool stornoOrder = _order.IsVoid;
        var bar = MainWindow.Current?.Bar;
        if (bar is not null)
        {
            bar.Show(
                stornoOrder ? "СТОРНО СМЕТКА" : (string.IsNullOrEmpty(_order.Document.TableName) ? "Брза продажба" : _order.Document.TableName),
                _user.DisplayName);
            bar.Background = stornoOrder ? Ui.Red : Ui.Dark;
        }
        _keys["F7"].Label = stornoOrder ? "Врати на сметка" : "Сторно сметка";
        _keys["F7"].Kind = stornoOrder ? TapKind.Confirm : TapKind.Danger;
        _keys["F12"].Label = stornoOrder ? "Плати сторно" : "Плати";
    }

    private async Task ShowPartsAsync() => _parts.Show(await _order.PartsAsync());

    /// <summary>Shows the order's notice; when the user may not serve, every key, group and product is disabled.</summary>
    private async Task ShowAccessAsync()
    {
        var bar = MainWindow.Current?.Bar;
        if (bar is not null) bar.ShowNotice(await _order.NoticeAsync());
        if (_order.MayServe) return;

        // This list must name every function key except Esc, so the user can still leave the sale.
        foreach (string key in new[] { "F2", "F4", "F3", "BD", "F6", "F8", "F11", "More", "F9", "F7", "F5", "F12", "F10" })
            _keys[key].Enabled = false;
        _groups.IsEnabled = false;
        _products.IsEnabled = false;
    }

    /// <summary>Another part of the bill.</summary>
    private async Task ShowPartAsync(Guid documentId)
    {
        if (!await _order.ShowPartAsync(documentId)) return;
        ShowBill();
        await ShowPartsAsync();
        await ShowAccessAsync();
    }

    // ----- the functions --------------------------------------------------------

    /// <summary>«Повеќе…»: the functions that have no button of their own.</summary>
    private async Task MoreAsync()
    {
        var choices = _more.Select(key => new DialogChoice(_keys[key].Label, key, Emphasis.Normal, _keys[key].Enabled)).ToList();
        string? choice = await DialogLayer.Current.ShowAsync<string>(new ChoiceDialog("Повеќе", choices));
        // The chosen value is a key name, so the dialog's choices must come from _more. The action
        // runs inside the Run call that opened the dialog and is not guarded a second time.
        if (choice is not null) await _actions[choice]();
    }

    private async Task ApplyBillDiscountAsync()
    {
        if (_order.Document.IsEmpty) { await _dialogs.InformAsync(this, "Сметката е празна."); return; }
        var answer = await DialogLayer.Current.ShowAsync(
            new NumberDialog("Попуст % на целата сметка", 0, -99, 99));
        // Guid.Empty with the last argument true means the whole bill, matching the "all lines"
        // option of the line discount. Negative percentages down to -99 are accepted as well.
        if (answer is not null) { await _order.ApplyDiscountAsync(this, Guid.Empty, answer.Value, true); ShowBill(); }
    }

    private async Task ChangeQuantityAsync()
    {
        if (await ChosenLineAsync() is not { } line) return;
        var answer = await DialogLayer.Current.ShowAsync(
            new NumberDialog("Количина — " + line.Name, line.Quantity, 0, decimal.MaxValue));
        if (answer is not null && await _order.ChangeQuantityAsync(this, line, answer.Value)) ShowBill();
    }

    private async Task RemoveLineAsync()
    {
        if (await ChosenLineAsync() is not { } line) return;
        // A line not yet sent is removed outright. A confirmed line goes through a cancel that may
        // ask and may refuse, and a refusal leaves the bill unredrawn.
        if (line.IsNew) await _order.RemoveAsync(line.Id);
        else if (!await _order.CancelConfirmedLineAsync(this, line.Id, line.Name)) return;
        ShowBill();
    }

    private async Task ApplyDiscountAsync()
    {
        if (await ChosenLineAsync() is not { } line) return;
        var answer = await DialogLayer.Current.ShowAsync(
            new NumberDialog("Попуст % — " + line.Name, 0, -99, 99, "На сите ставки на сметката"));
        if (answer is not null) { await _order.ApplyDiscountAsync(this, line.Id, answer.Value, answer.Option); ShowBill(); }
    }

    /// <summary>Splits the open bill and shows the new part.</summary>
    private async Task SplitAsync()
    {
        if (await _order.SplitAsync(this) is not { } part) return;
        ShowBill();
        await ShowPartAsync(part.Id);
    }

    /// <summary>Attaches a customer to the open bill; without one the key reads «Купувач».</summary>
    private async Task ChooseCustomerAsync()
    {
        string? customer = await _order.ChooseCustomerAsync(this);
        _keys["F8"].Label = string.IsNullOrEmpty(customer) ? "Купувач" : customer;
    }

    /// <summary>Another round for a seated table.</summary>
    private async Task RepeatLastRoundAsync()
    {
        if (_table && await _order.RepeatLastRoundAsync(this)) ShowBill();
    }

    /// <summary>The pre-bill for a seated table (<c>F9</c>). A reason against it is told in plain words;
    /// once printed, the sale is left.</summary>
    private async Task PrintPreBillAsync()
    {
        if (_table && _order.WhyNoPreBill is { } why) { await _dialogs.InformAsync(this, why); return; }
        if (_table && _order.CanPrintPreBill && await _order.PrintPreBillAsync(this)) await LeaveAsync();
    }

    /// <summary>«Сторно сметка» / «Врати на сметка» — a direct sale only.</summary>
    private async Task ToggleVoidAsync()
    {
        if (_table) return;
        await _order.ToggleVoidAsync(this);
        ShowKind();
        ShowBill();
    }

    /// <summary>Send the round to the kitchen, then leave the sale.</summary>
    // When the table bill was already printed, the operator is told to print it again.
    private async Task ConfirmRoundAsync()
    {
        if (!_table || !_order.HasPendingRound) return;
        // Whether a pre-bill was outstanding is read before confirming, because confirming the
        // round may change it.
        bool outdated = _order.PreBillOutstanding;
        var result = await _order.ConfirmRoundAsync();
        if (outdated) _dialogs.Toast(this, "Сметката за маса е веќе испечатена — новата нарачка ја менува. Испечати ја повторно.");
        // The round counts as confirmed even when the slip failed. The failure is only reported,
        // and the sale is still left.
        if (!result.Success)
            await _dialogs.InformAsync(this, "Нарачката е потврдена, но слипот не е испечатен:" +
                Environment.NewLine + Environment.NewLine + (result.Message ?? "непозната грешка"));
        await LeaveAsync();
    }

    /// <summary>Pay the open bill; when another part of it is left, that part is shown next.</summary>
    private async Task PayAsync()
    {
        if (await _order.PayAsync(this))
        {
            // After a successful payment, another remaining part of the bill is opened on this
            // screen instead of leaving.
            if (await _order.NextPartAsync())
            {
                ShowBill();
                await ShowPartsAsync();
                await ShowAccessAsync();
                return;
            }
            await LeaveAsync();
        }
        else ShowBill();
    }

    /// <summary>A note for one line of a seated table.</summary>
    private async Task SetCommentAsync()
    {
        if (!_table || await ChosenLineAsync() is not { } line) return;
        if (await _order.SetCommentAsync(this, line)) ShowBill();
    }

    // ----- the Esc chain ------------------------------------------------

    /// <summary>«Назад» / Esc.</summary>
    private async Task BackAsync()
    {
        switch (await _order.AskAboutUnsentAsync(this))
        {
            case UnsentChoice.Dismissed:
                ShowBill();
                break;
            case UnsentChoice.PayOnlyConfirmed:
                // A pay-only confirmation sends the pending round, and ConfirmRoundAsync then
                // leaves the sale itself.
                await ConfirmRoundAsync();
                break;
            default:
                await LeaveAsync();
                break;
        }
    }

    /// <summary>Leaves the sale for the empty state.</summary>
    public async Task LeaveAsync()
    {
        if (_left) return;
        // The flag is set before awaiting, so a second leave and any further Run calls are refused
        // meanwhile. If the controller throws, the flag is reset so the user can try again.
        _left = true;
        try { await _order.LeaveAsync(this); }
        catch { _left = false; throw; }
        MainWindow.Current?.Bar.ShowNotice(null);
        if (MainWindow.Current is { } window) window.Bar.Background = Ui.Dark;
        Done?.Invoke();
    }

    // ----- keyboard -----------------------------------------------------

    internal Task TapAsync(ProductInfo product) => Run(() => AddAndChooseAsync(product));

    /// <summary>Adds one piece and selects the row it went to.</summary>
    private async Task AddAndChooseAsync(ProductInfo product)
    {
        // Quantities are snapshotted before the add, so the row that changed can be found
        // afterwards. The add may go onto an existing line rather than a new one.
        var before = _order.Lines().ToDictionary(l => l.Id, l => l.Quantity);
        await _order.AddAsync(product, 1m);
        ShowBill();
        // The last changed or new row is selected. When the add changed nothing visible, the
        // selection is left as it was.
        if (_order.Lines().LastOrDefault(l => !before.TryGetValue(l.Id, out var was) || l.Quantity != was) is { } row)
            _bill.Select(row.Id);
    }

    private async Task<BillLineView?> ChosenLineAsync()
    {
        if (_bill.SelectedLine is { } line) return line;
        await _dialogs.InformAsync(this, "Изберете ставка од сметката (допрете ја).");
        return null;
    }

    /// <summary>
    /// F2 количина, F3 попуст, F4 брисање, F5 потврди нарачка, F6 поделба, F7 сторно, F8 купувач,
    /// F9 сметка за маса, F10 белешка, F11 тура, F12 плати, Esc назад.
    /// </summary>
    public bool OnKey(Key key, KeyModifiers modifiers = KeyModifiers.None)
    {
        string? target = key switch
        {
            Key.F2 => "F2", Key.F3 => "F3",
            Key.F4 => "F4", Key.F5 => "F5",
            Key.F6 => "F6", Key.F7 => "F7",
            Key.F8 => "F8", Key.F9 => "F9",
            Key.F10 => "F10", Key.F11 => "F11",
            Key.F12 => "F12", Key.Escape => "Esc",
            _ => null
        };
        if (target is null) return false;
        // A shown shortcut may be disabled: that is not "unrecognized" — and the press is
        // still kept out of the operator's own field — but it runs nothing.
        if (_keys[target].IsVisible && _keys[target].Enabled) Run(_actions[target]);
        return true;
    }
}
