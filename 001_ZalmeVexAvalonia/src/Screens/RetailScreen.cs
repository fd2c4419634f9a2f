/*
 * Runs the shopkeeper counter: a strip of open bill tabs, the current bill, a code box and a grid
 * of action buttons, all acting on a RetailCounter that decides which bill is current. Every user
 * action goes through Run, whether it is a click, a function key, Enter in the code box or a tab
 * choice. Run lets one action work at a time through _busy, then adds codes queued in _scans
 * meanwhile, shows failures in a dialog and puts focus back in the code box. After each change
 * ShowReceipt redraws the tabs, the void or normal look, the bill lines and which buttons are
 * enabled. Phone-camera scans are accepted only while the screen is in the visual tree. They are
 * run on the UI thread and refused while the till is busy or a dialog is open.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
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

/// <summary>
/// The shopkeeper screen (SHOPSCR.PAS): bill tabs at the top, the bill in the middle, a code
/// box and buttons at the bottom. Typing or scanning a code goes to the code box; everything
/// else has a key, shown under the buttons.
/// </summary>
public sealed class RetailScreen : DockPanel, IKeyed
{
    /// <summary>
    /// Kept to resolve the order controller, terminal settings and the screens opened later, not
    /// only the services taken in the constructor.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly SalesService _sales;
    private readonly IMasterDataStore _masterData;
    private readonly UserInfo _user;
    /// <summary>
    /// Holds the parked bills and which one is current; actions read _counter.Current each time
    /// rather than keeping a document, so a tab switch is picked up at the next redraw.
    /// </summary>
    private readonly RetailCounter _counter;
    private readonly ITillDialogs _dialogs;
    private readonly BillTabs _tabs;
    private readonly BillPanel _bill;
    private readonly TextBox _code;
    /// <summary>
    /// Buttons by key name, or by their text when they have no key; ShowButtons and ShowKind look
    /// them up by these exact strings, so a changed key or keyless label must change there too.
    /// </summary>
    private readonly Dictionary<string, Tap> _keys = new();
    /// <summary>
    /// Codes entered with Enter while an action was working; Run adds them in order after its
    /// action and drops them all if it fails.
    /// </summary>
    private readonly Queue<string> _scans = new();
    /// <summary>
    /// Controller for the current document, rebuilt by Order whenever the current document changes.
    /// </summary>
    private OrderController? _order;
    /// <summary>
    /// True while Run or a phone scan is working; it is set and cleared only on the UI thread.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Signature of the tabs last drawn; the strip is redrawn only when a new signature differs.
    /// </summary>
    private string _tabsDrawnFor = string.Empty;
    /// <summary>
    /// Makes StartAsync open the quick sale at most once.
    /// </summary>
    private bool _openedQuickSale;
    private IDisposable? _phoneScans;

    /// <summary>Ask to log out — the till hands over to the sign-in screen.</summary>
    public event Action? LoggedOut;

    /// <summary>
    /// When set, the quick sale opens on start, and QuickSaleAsync keeps reopening it after each
    /// paid sale.
    /// </summary>
    public bool StartOnQuickSale { get; init; }

    public RetailScreen(IServiceProvider services, UserInfo user)
    {
        _services = services;
        _user = user;
        _sales = services.GetRequiredService<SalesService>();
        _masterData = services.GetRequiredService<IMasterDataStore>();
        _dialogs = services.GetRequiredService<ITillDialogs>();
        _counter = new RetailCounter(services.GetRequiredService<ParkedReceipts>(), _sales,
            user.Id, user.IsSupervisor);
        _tabs = new BillTabs { ShowSingle = true, Background = Ui.Brush("#F4F6F8") };
        _bill = new BillPanel(withDiscount: true);
        _code = new TextBox { FontSize = 18, Height = 46, Width = 360,
            VerticalContentAlignment = VerticalAlignment.Center };

        DockPanel.SetDock(_tabs, Dock.Top);
        Children.Add(_tabs);

        var codeRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            Margin = new Thickness(10, 8, 10, 8) };
        codeRow.Children.Add(new StackPanel { Spacing = 2, Children =
        {
            Ui.Text("Шифра / Баркод / Опис", 13, Ui.Muted),
            _code,
        }});
        var search = Button("F8", "Продукти", TapKind.Normal, BrowseProductsAsync);
        search.Width = 150; search.Height = 46; search.VerticalAlignment = VerticalAlignment.Bottom;
        codeRow.Children.Add(search);

        var top = new Border { Background = Ui.Page, Child = codeRow };
        DockPanel.SetDock(top, Dock.Top);
        Children.Add(top);

        var buttons = Buttons();
        DockPanel.SetDock(buttons, Dock.Bottom);
        Children.Add(buttons);
        Children.Add(_bill);

        // Enter is marked handled so it goes no further, and starts a scan without waiting for it,
        // since the handler itself is synchronous.
        _code.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                _ = ScanAsync();
            }
        };
        _bill.LineActivated += _ => Run(ChangeQuantityAsync);
        _bill.SelectionChanged += ShowButtons;
        _tabs.BillChosen += id => Run(() => SwitchToAsync(id));
        TopBarStatus.Attach(services);

        // Captured by the attach handler so StartAsync runs only on the first attach; showing the
        // screen again after the quick sale or administration only subscribes to phone scans
        // again.
        var started = false;
        AttachedToVisualTree += (_, _) =>
        {
            if (!started)
            {
                started = true;
                // Posted to the dispatcher, so the start runs after the attach handler has
                // returned rather than inside it.
                Dispatcher.UIThread.Post(() => _ = Run(StartAsync));
            }
            // With no PhoneScans service registered, the phone path stays off; the second callback
            // reads the current bill total on demand, or 0 when there is no bill.
            _phoneScans = services.GetService<PhoneScans>()?.Attach(
                FromPhoneAsync, () => _counter.Current?.Total.Amount ?? 0);
        };
        DetachedFromVisualTree += (_, _) =>
        {
            // Unsubscribing on detach keeps phone scans from reaching this screen while another
            // screen is shown.
            _phoneScans?.Dispose();
            _phoneScans = null;
        };
    }

    /// <summary>A scan from the phone camera (POSCAM.PAS): like a scan — find the code, add it.</summary>
    private Task<PhoneScanResult> FromPhoneAsync(string code, CancellationToken cancellationToken) =>
        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            // A phone scan never overlaps a counter action or an open dialog; the phone gets a
            // Busy state and is asked to scan again.
            if (_busy || (DialogLayer.Current?.IsOpen ?? false))
                return new PhoneScanResult(PhoneScanState.Busy,
                    "Касата е зафатена — скенирај повторно.");
            // Sets _busy itself rather than going through Run, because the outcome must go back to
            // the phone as a result instead of a dialog on the till.
            _busy = true;
            try
            {
                var result = await new ProductLookup(_masterData).FindAsync(code, cancellationToken);
                // Any match that yields a product is added with quantity 1, including matches for
                // which Enter in the code box would ask a quantity first.
                if (result.Match != LookupMatch.None && result.Product is { } product)
                {
                    await AddAsync(product, 1);
                    return new PhoneScanResult(PhoneScanState.Added, string.Empty,
                        product.Name, product.Price.Amount, _counter.Current?.Total.Amount);
                }
                Beep.Play();
                return new PhoneScanResult(PhoneScanState.Unknown,
                    result.NeedsChoice
                        ? "Повеќе артикли со овој баркод — изберете на касата."
                        : "Непознат баркод.");
            }
            catch (InvalidOperationException e)
            {
                // Errors raised as InvalidOperationException are sent to the phone as Busy with
                // their message.
                return new PhoneScanResult(PhoneScanState.Busy, e.Message);
            }
            finally
            {
                _busy = false;
                // Codes entered in the code box during the lookup waited in the queue; drain them now.
                if (_scans.Count > 0)
                    Dispatcher.UIThread.Post(() => _ = Run(() => Task.CompletedTask));
            }
        });

    /// <summary>
    /// Every click goes through Run, so a click while busy is ignored; buttons given a null key are
    /// stored under their text.
    /// </summary>
    private Tap Button(string key, string text, TapKind kind, Func<Task> action)
    {
        var tap = new Tap(text, key, kind) { Margin = new Thickness(4) };
        tap.Click += (_, _) => _ = Run(action);
        _keys[key ?? text] = tap;
        return tap;
    }

    private Control Buttons()
    {
        // Six columns with a wider last one; Pay fills the last column across both rows.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*,*,*,1.2*"),
            RowDefinitions = new RowDefinitions("*,*"),
            Height = 100,
            Margin = new Thickness(6, 4, 6, 8),
        };
        void Place(Control c, int row, int column, int rowSpan = 1)
        {
            Grid.SetRow(c, row);
            Grid.SetColumn(c, column);
            Grid.SetRowSpan(c, rowSpan);
            grid.Children.Add(c);
        }

        Place(Button("F2", "Нова сметка", TapKind.Create, NewReceiptAsync), 0, 0);
        Place(Button("F4", "Количина", TapKind.Normal, ChangeQuantityAsync), 0, 1);
        Place(Button("F6", "Попуст", TapKind.Normal, ApplyDiscountAsync), 0, 2);
        Place(Button(null!, "Попуст на сметка", TapKind.Normal, ApplyBillDiscountAsync), 0, 3);
        Place(Button("Del", "Избриши", TapKind.Danger, RemoveLineAsync), 0, 4);
        Place(Button("F12", "Плати", TapKind.Confirm, PayAsync), 0, 5, 2);

        Place(Button("Ctrl+Del", "Откажи сметка", TapKind.Danger, DiscardAsync), 1, 0);
        Place(Button("F7", "Сторно сметка", TapKind.Danger, ToggleVoidAsync), 1, 1);
        Place(Button("F3", "Брза продажба", TapKind.Normal, QuickSaleAsync), 1, 2);
        // Only the supervisor opens administration (MAINSCRS.PAS).
        if (_user.IsSupervisor)
        {
            var admin = Button(null!, "Администрација", TapKind.Supervisor, OpenAdministrationAsync);
            admin.Background = admin.BorderBrush = Ui.Dark;
            Place(admin, 1, 3);
        }
        Place(Button(null!, "Одјава", TapKind.Danger, () =>
        {
            LoggedOut?.Invoke();
            return Task.CompletedTask;
        }), 1, 4);

        // Below 1200 wide the button grid is 124 high instead of 100.
        SizeChanged += (_, e) => grid.Height = e.NewSize.Width < 1200 ? 124 : 100;
        return new Border { Background = Ui.Page, Child = grid };
    }

    private bool InCode => _code.IsFocused;

    /// <summary>The top-level counter shortcuts (SHOPSCR.PAS KeyHelpList).</summary>
    public bool OnKey(Key key, KeyModifiers modifiers = KeyModifiers.None)
    {
        switch (key)
        {
            case Key.F2: Run(NewReceiptAsync); return true;
            case Key.F3: Run(QuickSaleAsync); return true;
            case Key.F4: Run(ChangeQuantityAsync); return true;
            case Key.F6: Run(ApplyDiscountAsync); return true;
            case Key.F7: Run(ToggleVoidAsync); return true;
            case Key.F8: Run(BrowseProductsAsync); return true;
            case Key.F12: Run(PayAsync); return true;
            case Key.Delete when modifiers.HasFlag(KeyModifiers.Control):
                Run(DiscardAsync); return true;
            case Key.Delete when InCode && !string.IsNullOrEmpty(_code.Text):
                return false;                        // a delete in the code box
            case Key.Delete: Run(RemoveLineAsync); return true;
            // Up and Down always move the bill selection, even while typing in the code box.
            case Key.Down or Key.Up:
                _bill.MoveSelection(key == Key.Down ? 1 : -1);
                return true;
            case Key.Left or Key.Right when InCode && string.IsNullOrEmpty(_code.Text):
                Run(() => StepAsync(key == Key.Right ? 1 : -1));
                return true;
            default:
                return false;
        }
    }

    /// <summary>One counter action at a time; a failure stays on screen (ECR_INIT.PAS WriteLog).</summary>
    internal async Task Run(Func<Task> action)
    {
        // A second action while one is working is dropped, not queued; only codes entered with
        // Enter wait, in _scans.
        if (_busy) return;
        _busy = true;
        try
        {
            await action();
            // For example, scanning A then B while a quantity dialog is open leaves both in the
            // queue; when the dialog's action ends, A and then B are found and added, each
            // possibly opening its own dialog.
            while (_scans.TryDequeue(out var waiting))
                await FindAndAddAsync(waiting);
        }
        catch (InvalidOperationException e)
        {
            // Queued codes are dropped so nothing more is added after an error the user has not
            // yet read.
            _scans.Clear();
            await _dialogs.InformAsync(this, e.Message);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _scans.Clear();
            Log.Error(e, "Retail counter action failed");
            await _dialogs.InformAsync(this, "Настана грешка:" + Environment.NewLine
                + Environment.NewLine + e.Message);
        }
        finally
        {
            _busy = false;
        }
        // Focus goes back to the code box so the next scan lands there, but not while a dialog is
        // still open.
        if (!(DialogLayer.Current?.IsOpen ?? false))
            _code.Focus();
    }

    private async Task StartAsync()
    {
        // The counter loads its bills before the first draw; the licence notice and the optional
        // quick sale come after the bill is on screen.
        await _counter.StartAsync();
        ShowReceipt();
        _code.Focus();
        await LicenceNag.ShowAsync(this, _services, _user);
        if (StartOnQuickSale && !_openedQuickSale)
        {
            _openedQuickSale = true;
            await QuickSaleAsync();
        }
    }

    private OrderController? Order()
    {
        var document = _counter.Current;
        if (document is null)
        {
            _order = null;
            return null;
        }
        // The controller is bound to one document, so it is rebuilt when Current is a different
        // document, and dropped when there is none.
        if (_order is null || _order.Document != document)
            _order = new OrderController(_sales, _services, _user, document)
            {
                AskModifiers = (product, groups, quantity) =>
                    ModifierDialog.AskAsync(product, groups, quantity),
            };
        return _order;
    }

    private void ShowReceipt()
    {
        var currentId = _counter.Current?.Id ?? Guid.Empty;
        // Tabs are titled by kind and position among the parked bills; the fresh, unsaved bill
        // gets Guid.Empty as its id and comes last.
        var tabs = _counter.Receipts.Select((r, i) => new BillTab(
            r.Id, RetailCounter.Title(r.Kind, i), r.Total.Amount, r.Id == currentId)).ToList();
        if (_counter.HasFreshTab)
            tabs.Add(new BillTab(Guid.Empty,
                RetailCounter.Title(DocumentKind.Receipt, tabs.Count), 0, _counter.IsFresh));
        // Totals are left out of the signature, so a total change alone does not redraw the strip;
        // ShowBill updates the current tab's total through UpdateTotal instead.
        var signature = string.Join('|', tabs.Select(t => $"{t.DocumentId}:{t.Title}:{t.IsCurrent}"));
        if (signature != _tabsDrawnFor)
        {
            _tabs.Show(tabs);
            _tabsDrawnFor = signature;
        }
        ShowKind();
        ShowBill();
    }

    private void ShowBill()
    {
        var order = Order();
        if (order is not null)
        {
            // With no bill, the panel is cleared with no lines and zero totals instead.
            _bill.SetLines(order.Lines(), order.Total, order.AmountToPay);
            _tabs.UpdateTotal(order.Document.Id, order.Total);
        }
        else
            _bill.SetLines(Array.Empty<BillLineView>(), 0, 0);
        // The guest display gets the same document, or null when there is no bill.
        AvaloniaGuestScreen.ShowBill(Order()?.Document);
        ShowButtons();
    }

    private void ShowButtons()
    {
        var document = _counter.Current;
        // Pay and bill discount need lines, discarding needs a bill, and quantity, discount and
        // delete need a selected line that is not cancelled; other buttons are never disabled
        // here.
        var hasLines = document is not null && !document.IsEmpty;
        var selected = _bill.SelectedLine;
        var selectedOpen = selected is { IsCancelled: false };
        _keys["F12"].Enabled = hasLines;
        _keys["Попуст на сметка"].Enabled = hasLines;
        _keys["Ctrl+Del"].Enabled = _counter.Current is not null;
        _keys["Del"].Enabled = selectedOpen;
        _keys["F4"].Enabled = selectedOpen;
        _keys["F6"].Enabled = selectedOpen;
    }

    /// <summary>The bill is shown as a void — a red bar and titles (SHOPSCR.PAS SetScreenMode).</summary>
    private void ShowKind()
    {
        // With no current bill the screen shows the normal, non-void look.
        var negative = _counter.Current?.Kind == DocumentKind.Void;
        if (MainWindow.Current is { } window)
        {
            window.Bar.Show(negative ? "СТОРНО СМЕТКА" : "Продавница", _user.DisplayName);
            window.Bar.Background = negative ? Ui.Red : Ui.Dark;
        }
        _keys["F7"].Label = negative ? "Врати на сметка" : "Сторно сметка";
        _keys["F12"].Label = negative ? "Плати сторно" : "Плати";
    }

    // ---- scanning --------------------------------------------------------

    /// <summary>Enter in the code box. A scan typed while the till is busy waits its turn.</summary>
    private async Task ScanAsync()
    {
        // Blank input is ignored; the box is cleared before queueing so the next scan starts
        // empty.
        var entered = (_code.Text ?? string.Empty).Trim();
        if (entered.Length == 0) return;
        _code.Text = string.Empty;
        _scans.Enqueue(entered);
        // When busy, the running Run, or the post made by a finishing phone scan, adds the queued
        // code later.
        if (!_busy) await Run(() => Task.CompletedTask);
    }

    /// <summary>Find the code (CodeMode) and add it (ProcessMasterData).</summary>
    private async Task FindAndAddAsync(string text)
    {
        // Nothing found beeps and opens the whole product list; several candidates ask for a
        // choice; an exact barcode or code match adds one; any other match asks the quantity
        // first.
        var result = await new ProductLookup(_masterData).FindAsync(text);
        ProductInfo? product;
        if (result.IsEmpty)
        {
            Beep.Play();
            var opened = await (DialogLayer.Current).ShowAsync(new ProductListDialog(_masterData, string.Empty));
            if (opened is not null) await AskAndAddAsync(opened);
            return;
        }
        product = result.Product;
        if (result.NeedsChoice)
        {
            product = await (DialogLayer.Current).ShowAsync(
                new ProductListDialog(text, result.Candidates!));
            if (product is null) return;
        }
        if (result.Match is LookupMatch.Barcode or LookupMatch.Code)
            await AddAsync(product, 1);
        else
            await AskAndAddAsync(product);
    }

    /// <summary>ProcessMasterData — the opened price asks first, then the quantity.</summary>
    private async Task AskAndAddAsync(ProductInfo product)
    {
        var document = _counter.Current;
        // Quantity already on the bill for this product, summed over active lines, is shown to the
        // dialog; for example lines of 2 and 3 give 5, and no bill gives 0.
        var reserved = document?.ActiveLines
            .Where(l => l.ProductId == product.Id).Sum(l => l.Quantity.Value) ?? 0;
        var answer = await (DialogLayer.Current).ShowAsync(
            QuantityDialog.ForAdding(product, reserved));
        if (answer is not null)
            await AddAsync(product, answer.Value);
    }

    private async Task AddAsync(ProductInfo product, decimal quantity)
    {
        // The redraw comes before Select, so the panel already holds the returned line when it is
        // selected and F4, F6 and Del act on it.
        var line = await _counter.AddAsync(product, Quantity.FromDecimal(quantity));
        ShowReceipt();
        _bill.Select(line.Id);
    }

    private async Task BrowseProductsAsync()
    {
        // The code box text becomes the list's filter, and is cleared only when a product is
        // chosen.
        var product = await (DialogLayer.Current).ShowAsync(
            new ProductListDialog(_masterData, _code.Text ?? string.Empty));
        if (product is not null)
        {
            _code.Text = string.Empty;
            await AskAndAddAsync(product);
        }
    }

    private async Task NewReceiptAsync()
    {
        await _counter.NewAsync();
        ShowReceipt();
    }

    /// <summary>Switch to a tab — the fresh one, or a parked bill for editing.</summary>
    private async Task SwitchToAsync(Guid documentId)
    {
        // Guid.Empty marks the fresh tab, matching the tab built in ShowReceipt.
        if (documentId == Guid.Empty)
            _counter.ToFresh();
        else
            await _counter.SwitchToAsync(documentId);
        ShowReceipt();
    }

    private async Task StepAsync(int direction)
    {
        // Redraws only when the counter reports that it moved to another bill.
        if (await _counter.StepAsync(direction))
            ShowReceipt();
    }

    private async Task DiscardAsync()
    {
        var document = _counter.Current;
        if (document is null) return;
        // An empty bill is discarded without asking.
        if (!document.IsEmpty && !await _dialogs.AskAsync(this,
                $"Дали сте сигурни дека сакате да ја откажете сметката?", "Откажи", danger: true))
            return;
        await _counter.DiscardAsync();
        ShowReceipt();
    }

    private async Task ChangeQuantityAsync()
    {
        var order = Order();
        if (order is null || _bill.SelectedLine is not { IsCancelled: false } line) return;
        // The document line supplies the code and unit; both fall back to empty strings when it is
        // not found.
        var source = order.Document.Lines.FirstOrDefault(l => l.Id == line.Id);
        var answer = await (DialogLayer.Current).ShowAsync(
            QuantityDialog.ForSetting(source?.Code ?? string.Empty, line.Name,
                line.UnitPrice, source?.Uom ?? string.Empty, line.Quantity));
        // Redraws and reselects only when the controller reports the change was made.
        if (answer is not null && await order.ChangeQuantityAsync(this, line, answer.Value))
        {
            ShowReceipt();
            _bill.Select(line.Id);
        }
    }

    private async Task ApplyDiscountAsync()
    {
        if (Order() is not { } order || _bill.SelectedLine is not { IsCancelled: false } line) return;
        // The percentage starts at 0 within -99 to 99, and the dialog's option, when ticked, is
        // passed on so the discount covers all lines.
        var answer = await (DialogLayer.Current).ShowAsync(new NumberDialog(
            "Попуст % — " + line.Name, 0, -99, 99,
            "На сите ставки на сметката"));
        if (answer is not null)
        {
            await order.ApplyDiscountAsync(this, line.Id, answer.Value, answer.Option);
            ShowReceipt();
            _bill.Select(line.Id);
        }
    }

    private async Task ApplyBillDiscountAsync()
    {
        var order = Order();
        if (order is null || order.Document.IsEmpty) return;
        var answer = await (DialogLayer.Current).ShowAsync(
            new NumberDialog("Попуст % на целата сметка", 0, -99, 99));
        if (answer is not null)
        {
            // Guid.Empty with replaceAll applies the percentage to the whole bill rather than one
            // line.
            await order.ApplyDiscountAsync(this, Guid.Empty, answer.Value, replaceAll: true);
            ShowReceipt();
        }
    }

    private async Task RemoveLineAsync()
    {
        var order = Order();
        if (order is null || _bill.SelectedLine is not { IsCancelled: false } line) return;
        await order.RemoveAsync(line.Id);
        ShowReceipt();
        _bill.MoveSelection(0);
    }

    private async Task ToggleVoidAsync()
    {
        // Read before EnsureAsync, which may create a bill just for this toggle.
        var wasFresh = _counter.IsFresh;
        await _counter.EnsureAsync();                  // the sign flips on a bill, never on blank
        var order = Order();
        if (order is null) return;
        var before = order.IsVoid;
        await order.ToggleVoidAsync(this);
        // If the sign did not change and the bill was made only for this toggle, it is discarded
        // so no empty bill is left; otherwise the counter follows the changed document.
        if (order.IsVoid == before)
        {
            if (wasFresh)
                await _counter.DiscardAsync();
        }
        else
            await _counter.FollowAsync(order.Document);
        ShowReceipt();
    }

    private async Task PayAsync()
    {
        var order = Order();
        if (order is null || order.Document.IsEmpty) return;
        // Kept before paying so a refused or cancelled payment goes back to the same bill.
        var paying = order.Document.Id;
        if (await order.PayAsync(this))
            await _counter.AfterPaidAsync();
        else
            await _counter.ReturnAsync(paying);
        ShowReceipt();
    }

    /// <summary>For UI automation and "barcode typed into the code box".</summary>
    internal Task TypeAsync(string text)
    {
        _code.Text = text;
        return ScanAsync();
    }

    private async Task QuickSaleAsync()
    {
        var window = MainWindow.Current;
        if (window is null) return;
        bool paid;
        // Each pass shows the quick-sale screen for the current bill and waits for its Done. A
        // paid sale closes the bill, and an unpaid one returns to it. With StartOnQuickSale set
        // the loop reopens after each paid sale and ends on the first unpaid one.
        do
        {
            var document = await _counter.EnsureAsync();
            QuickSaleScreen screen = new(_services, _user, document);
            var done = new TaskCompletionSource<bool>();
            // TrySetResult ignores any later Done after the first.
            screen.Done += ok => done.TrySetResult(ok);
            window.Show(screen, "Брза продажба", _user.DisplayName);
            paid = await done.Task;
            // Showing this screen again re-attaches it, which renews phone scanning but does not
            // run StartAsync again.
            window.Show(this, "Продавница", _user.DisplayName);
            if (paid)
                await _counter.AfterPaidAsync();
            else
                await _counter.ReturnAsync(document.Id);          // back on the ticket
            ShowReceipt();
        }
        while (paid && StartOnQuickSale);
    }

    /// <summary>The administration root (GOTOMODE.PAS GotoMainScreen) — shopkeeper first.</summary>
    private Task OpenAdministrationAsync()
    {
        if (MainWindow.Current is not { } window) return Task.CompletedTask;
        // The current bill's id, or null, to return to once administration closes.
        var standing = _counter.Current?.Id;
        var screen = new AdminScreen(_services, _user);
        screen.Done += () =>
        {
            if (_services.GetRequiredService<TerminalSettings>().IsRestaurant)
            {
                window.ShowHome(_user);       // a restaurant terminal goes back to the tables
                return;
            }
            window.Show(this, "Продавница", _user.DisplayName);
            // Running through Run keeps the return from overlapping another action; Run is not
            // awaited inside the handler.
            Run(async () => { await _counter.ReturnAsync(standing); ShowReceipt(); });
        };
        window.Show(screen, "Администрација", _user.DisplayName);
        // Returns at once, so _busy is cleared while the administration screen is still shown.
        return Task.CompletedTask;
    }
}
