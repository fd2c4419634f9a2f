/*
 * Runs one sale on a touch screen: it fills a board with product tiles from the terminal's
 * quick-sale layout, and a tile tap or a scanned barcode adds one unit to the order held by an
 * OrderController. After every change ShowBill redraws the bill panel, the action buttons and the
 * guest screen from that order. Every action except leaving goes through Run, which lets only one
 * action run at a time and turns failures into dialogs. Done fires with true after a completed
 * payment, or with false once LeaveAsync has let the controller leave the order.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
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

namespace ZalmeVex.Avalonia.Screens;

/// <summary>
/// The sale itself. A board of product tiles on the left, the standing bill on the right.
/// </summary>
public sealed class QuickSaleScreen : DockPanel, IKeyed
{
    private readonly IServiceProvider _services;
    private readonly IMasterDataStore _masterData;
    private readonly OrderController _order;
    private readonly ITillDialogs _dialogs;
    private readonly WrapPanel _board = new() { Margin = new Thickness(12) };
    private readonly BillPanel _bill = new(false);
    private readonly TextBox _scan = new() { FontSize = 18, Height = 40, Width = 260, VerticalContentAlignment = global::Avalonia.Layout.VerticalAlignment.Center };
    private readonly Tap _remove, _clear, _pay;
    /// <summary>
    /// Set only by Run while an action is in progress. LeaveAsync also reads it, so Esc or Back
    /// during an add is ignored.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Stops a second leave, or a leave after payment. LeaveAsync clears it again if leaving
    /// throws.
    /// </summary>
    private bool _left;

    /// <summary>The order is paid (true) or abandoned (false). The shell switches back to the till.</summary>
    public event Action<bool>? Done;

    public QuickSaleScreen(IServiceProvider services, UserInfo user, Document document)
    {
        _services = services;
        _masterData = services.GetRequiredService<IMasterDataStore>();
        _dialogs = services.GetRequiredService<ITillDialogs>();
        // The controller gets ModifierDialog.AskAsync for its modifier prompts.
        _order = new OrderController(services.GetRequiredService<ZalmeVex.Core.Application.SalesService>(),
            services, user, document)
        {
            AskModifiers = ModifierDialog.AskAsync
        };

        _remove = new Tap("Избриши", null, TapKind.Danger) { Width = 170, Margin = new Thickness(4) };
        _remove.Click += (_, _) => Run(RemoveAsync);
        _clear = new Tap("Испразни", null, TapKind.Secondary) { Width = 170, Margin = new Thickness(4) };
        _clear.Click += (_, _) => Run(ClearAsync);
        _pay = new Tap("Плати", "F12", TapKind.Primary, null, 17) { Width = 260, Margin = new Thickness(4) };
        _pay.Click += (_, _) => Run(PayAsync);
        var back = new Tap("Назад", "Esc", TapKind.Secondary, null, 17) { Width = 176, Margin = new Thickness(4) };
        // Back calls LeaveAsync directly instead of through Run, so it relies on LeaveAsync's own
        // busy and left checks.
        back.Click += (_, _) => LeaveAsync();

        var scanBox = new StackPanel { Spacing = 2, Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center, Children =
        {
            Ui.Text("Баркод", 13, Ui.Muted),
            _scan,
        }};

        // Below 1200 px the buttons and the barcode box drop to compact widths
        // so the action row never clips a button.
        var actions = new DockPanel { Height = 86, Margin = new Thickness(6, 8), LastChildFill = false };
        actions.Children.Add(_remove);
        actions.Children.Add(_clear);
        actions.Children.Add(scanBox);
        DockPanel.SetDock(back, Dock.Right);
        DockPanel.SetDock(_pay, Dock.Right);
        actions.Children.Add(back);
        actions.Children.Add(_pay);
        var bottom = new Border { Background = Ui.White, Child = actions };
        // At a width of 1100, for example, Remove and Clear become 140, the barcode box and Pay
        // 200, and Back 140.
        SizeChanged += (_, e) =>
        {
            var compact = e.NewSize.Width < 1200;
            _remove.Width = _clear.Width = compact ? 140 : 170;
            _scan.Width = _pay.Width = compact ? 200 : 260;
            back.Width = compact ? 140 : 176;
        };
        // Children are docked in order: the bottom row first, so it spans the full width, then the
        // bill on the right. The scroll viewer, added last, fills what is left.
        DockPanel.SetDock(bottom, Dock.Bottom);
        Children.Add(bottom);

        _bill.Width = 460;
        DockPanel.SetDock(_bill, Dock.Right);
        Children.Add(_bill);
        Children.Add(new ScrollViewer { Content = _board, Background = Ui.Page });

        // Remove is enabled only while a bill line is selected.
        _bill.SelectionChanged += () => _remove.Enabled = _bill.SelectedLine is not null;
        // Enter inside the barcode box searches.
        _scan.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                // The task is discarded because Run catches and reports its own errors.
                _ = Run(ScanAsync);
            }
        };
        TopBarStatus.Attach(services);
        // Posting the load delays it until attaching has finished, and running it through Run puts
        // load errors into a dialog.
        AttachedToVisualTree += (_, _) => global::Avalonia.Threading.Dispatcher.UIThread.Post(() => Run(LoadBoardAsync));
    }

    /// <summary>Runs one action at a time; the busy flag stops a double-fired Enter adding the line twice.</summary>
    private async Task Run(Func<Task> action)
    {
        // A call that arrives while another action runs is dropped, not queued.
        if (_busy)
        {
            return;
        }
        _busy = true;
        try
        {
            await action();
        }
        catch (InvalidOperationException ex)
        {
            await _dialogs.InformAsync(this, ex.Message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Serilog.Log.Error(ex, "Order screen action failed");
            await _dialogs.InformAsync(this, "Настана грешка:\n\n" + ex.Message);
        }
        finally
        {
            _busy = false;
        }
        // Focus goes back to the barcode box so the next scan lands there, unless a dialog is
        // still open.
        if (DialogLayer.Current?.IsOpen != true)
        {
            _scan.Focus();
        }
    }

    private async Task LoadBoardAsync()
    {
        var terminal = _services.GetRequiredService<TerminalSettings>();
        var quick = _services.GetRequiredService<IQuickLayoutStore>();
        var happy = _services.GetService<HappyHour>();
        var soldOut = _services.GetService<SoldOut>();

        var buttons = await quick.GetAsync(terminal.Id);
        _board.Children.Clear();
        foreach (var button in buttons)
        {
            var product = await _masterData.GetProductAsync(button.ProductRemoteId);
            // Layout buttons whose product is not in master data are skipped without a message.
            if (product is null)
            {
                continue;
            }
            // Colour order: the button's own colour, then the product's button colour, then its
            // group colour. If none is set, Colour returns blue.
            var colour = Colour(button.Color ?? product.ButtonColor ?? product.GroupColor);
            var off = soldOut?.IsOff(product.Id) ?? false;
            // The tile shows the happy-hour price when that service is registered, and the list
            // price otherwise. The price shown is for display only, because a tap passes just the
            // product.
            _board.Children.Add(Tile(button.Caption, happy?.PriceNow(product).Amount ?? product.Price.Amount, colour, off, product));
        }
        if (_board.Children.Count == 0)
        {
            _board.Children.Add(Ui.Text("Нема копчиња. Администрација → Брза продажба.", 16, Ui.Muted));
        }
        ShowBill();
    }

    private Tap Tile(string caption, decimal price, global::Avalonia.Media.IBrush colour, bool soldOut, ProductInfo product)
    {
        var stripe = new Border { Height = 6, Background = colour, [DockPanel.DockProperty] = Dock.Top };
        var priceText = new TextBlock { Text = MoneyText.Format(price), FontSize = 16, FontWeight = FontWeight.Bold, HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 14), Foreground = Ui.Ink, [DockPanel.DockProperty] = Dock.Bottom };
        var label = new TextBlock { Text = caption, FontSize = 16, FontWeight = FontWeight.Bold, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap, TextAlignment = global::Avalonia.Media.TextAlignment.Center, HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center, Foreground = Ui.Ink, Margin = new Thickness(8, 0) };
        var face = new DockPanel();
        face.Children.Add(stripe);
        face.Children.Add(priceText);
        face.Children.Add(label);
        // A sold-out tile is still clickable. The overlay layers only change how it looks and take
        // no clicks.
        var tile = new Tap(soldOut ? OrderTiles.SoldOut(face) : face, TapKind.Inverse)
        {
            Width = 206,
            Height = 148,
            Margin = new Thickness(5),
        };
        tile.Click += (_, _) => Run(() => AddAsync(product));
        return tile;
    }

    private static global::Avalonia.Media.IBrush Colour(string? html)
    {
        try
        {
            // A blank colour, or one Ui.Brush rejects with a FormatException, falls back to blue.
            return string.IsNullOrWhiteSpace(html) ? Ui.Blue : Ui.Brush(html.Trim());
        }
        catch (FormatException)
        {
            return Ui.Blue;
        }
    }

    private async Task AddAsync(ProductInfo product)
    {
        // Each tap or scan adds a quantity of exactly one.
        await _order.AddAsync(product, 1m);
        ShowBill();
    }

    /// <summary>Looks up the typed code and adds the product, or beeps and says it was not found.</summary>
    private async Task ScanAsync()
    {
        var search = (_scan.Text ?? string.Empty).Trim();
        // The box is emptied before the lookup, so a failed scan does not leave its text behind
        // for the next one.
        _scan.Text = string.Empty;
        if (search.Length == 0)
        {
            return;
        }
        var found = await new ProductLookup(_masterData).FindAsync(search);
        if (found.IsFound)
        {
            await AddAsync(found.Product!);
            return;
        }
        Beep.Play();
        await _dialogs.InformAsync(this, OrderKeyboardEntry.NotFound(search));
    }

    private async Task RemoveAsync()
    {
        if (_bill.SelectedLine is { } line)
        {
            await _order.RemoveAsync(line.Id);
            ShowBill();
        }
    }

    private async Task ClearAsync()
    {
        // Nothing happens when the bill is empty or the cashier declines the confirmation.
        if (_order.Lines().Count == 0 || !await _dialogs.AskAsync(this, "Да се испразни сметката?", "Испразни", true))
        {
            return;
        }
        // Lines are removed one at a time through the controller, so each removal follows the same
        // path as the Remove button.
        foreach (var line in _order.Lines())
        {
            await _order.RemoveAsync(line.Id);
        }
        ShowBill();
    }

    private async Task PayAsync()
    {
        // When PayAsync returns false, the screen stays on the current order.
        if (await _order.PayAsync(this))
        {
            // Marking the screen as left makes a later Esc do nothing.
            _left = true;
            Done?.Invoke(true);
        }
    }

    public async Task LeaveAsync()
    {
        if (_left || _busy)
        {
            return;
        }
        // The flag is set before awaiting, so a second Esc during the await returns early.
        _left = true;
        try
        {
            await _order.LeaveAsync(this);
        }
        catch
        {
            // The flag is reset so the cashier can try to leave again, and the error still reaches
            // the caller.
            _left = false;
            throw;
        }
        // The guest screen is cleared only after leaving succeeds.
        AvaloniaGuestScreen.ShowBill(null);
        Done?.Invoke(false);
    }

    private void ShowBill()
    {
        _bill.SetLines(_order.Lines(), _order.Total, _order.AmountToPay);
        var has = _order.Lines().Count > 0;
        // Remove and Clear are hidden while the bill is empty, and Pay is disabled.
        _remove.IsVisible = _clear.IsVisible = has;
        _pay.Enabled = has;
        _remove.Enabled = _bill.SelectedLine is not null;
        AvaloniaGuestScreen.ShowBill(_order.Document);
    }

    /// <summary>Puts a barcode in the box and scans it, as a scanner does.</summary>
    internal Task TypeAsync(string text)
    {
        // If another action is running, Run drops this scan and the text stays in the box.
        _scan.Text = text;
        return Run(ScanAsync);
    }

    /// <summary>
    /// Returns true for Esc and F12, which it handles, and false for any other key so the caller
    /// can handle it.
    /// </summary>
    public bool OnKey(Key key, KeyModifiers modifiers = KeyModifiers.None)
    {
        if (key == Key.Escape)
        {
               _ = LeaveAsync();
            return true;
        }
        if (key == Key.F12)
        {
               _ = Run(PayAsync);
            return true;
        }
        return false;
    }
}
