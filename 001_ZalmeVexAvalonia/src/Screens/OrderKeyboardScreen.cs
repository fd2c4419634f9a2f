/*
 * A keyboard sale screen built around an OrderController. Three text boxes feed TypeAsync and
 * SearchForAsync, and a row of buttons and OnKey call the same bill actions. Every action goes
 * through Run, which allows only one at a time, shows InvalidOperationException messages to the
 * cashier, logs and shows other failures except cancellation, and puts focus back in the code box.
 * After each change ShowBill refreshes the panel and the guest screen. LeaveAsync finishes the
 * sale only once, clearing the guest screen and raising Done.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.GuestScreen;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Screens;

/// <summary>
/// The order typed at a keyboard: a name to search for, a quantity and a code or barcode, each
/// taken with Enter, beside the bill. F5 sends the round, F12 pays, F4 takes off the chosen line, F7 turns storno on and off,
/// Shift+F3 gives the whole bill a discount, Esc leaves.
/// </summary>
public sealed class OrderKeyboardScreen : DockPanel, IKeyed
{
    private readonly OrderController _order;
    private readonly ITillDialogs _dialogs;
    private readonly ProductLookup _lookup;
    private readonly BillPanel _bill = new();
    private readonly TextBox _name = Box(320);
    private readonly TextBox _quantity = Box(110);
    private readonly TextBox _code = Box(240);
    private readonly WrapPanel _found = new() { Margin = new Thickness(12, 0) };
    /// <summary>
    /// Set by Run while an action is awaited; any further tap, key or Enter action arriving then is
    /// dropped, not queued.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set when LeaveAsync starts, so the sale is left at most once and focus is no longer pulled
    /// back to the code box; it is reset only when the controller's leave throws.
    /// </summary>
    private bool _left;

    /// <summary>The sale is left: paid, sent or gone back from.</summary>
    public event Action? Done;

    public OrderKeyboardScreen(IServiceProvider services, UserInfo user, Document document)
    {
        _dialogs = services.GetRequiredService<ITillDialogs>();
        _lookup = new ProductLookup(services.GetRequiredService<IMasterDataStore>());
        // The controller holds the sale's lines and rounds; it is given ModifierDialog.AskAsync as
        // its way of asking for modifiers.
        _order = new OrderController(services.GetRequiredService<SalesService>(), services, user, document)
        {
            AskModifiers = ModifierDialog.AskAsync,
        };
        // The quantity starts at 1 and is set back to 1 after every typed code.
        _quantity.Text = "1";
        var entry = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 16, Margin = new Thickness(16, 12),
            Children = { Field("Назив", _name), Field("Количина", _quantity), Field("Шифра / баркод", _code) },
        };
        DockPanel.SetDock(entry, Dock.Top);
        Children.Add(entry);
        DockPanel.SetDock(_found, Dock.Top);
        Children.Add(_found);
        var keys = new WrapPanel { Margin = new Thickness(12, 6) };
        // The buttons call the same methods that OnKey maps to keys, each through Run; F7 has no
        // button.
        foreach (var (label, key, action) in new (string, string, Func<Task>)[]
        {
            ("Избриши", "F4", RemoveAsync), ("Попуст на сметка", "⇧F3", DiscountAsync),
            ("Испрати", "F5", SendAsync), ("Плати", "F12", PayAsync), ("Назад", "Esc", BackAsync),
        })
        {
            var tap = new Tap(label, key, key == "F12" ? TapKind.Primary : TapKind.Secondary) { Width = 190, Height = 56, Margin = new Thickness(4) };
            // The returned task is discarded because Run catches and shows failures itself.
            tap.Click += (_, _) => _ = Run(action);
            keys.Children.Add(tap);
        }
        DockPanel.SetDock(keys, Dock.Bottom);
        // The bar is wrapped in a Border, and the Border is the DockPanel's child, so it carries
        // Dock.Bottom itself.
        Children.Add(new Border { Background = Ui.White, Child = keys, [DockPanel.DockProperty] = Dock.Bottom });
        // Added last, so the bill fills whatever space the top and bottom parts leave.
        Children.Add(new Border { Background = Ui.Page, Padding = new Thickness(16, 0, 16, 8), Child = _bill });
        // Each box acts only on Enter and marks it handled. The name box searches, the quantity
        // box only moves focus to the code box, and the code box adds the product with the typed
        // quantity.
        _name.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; _ = SearchForAsync(_name.Text ?? string.Empty); } };
        _quantity.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; _code.Focus(); } };
        _code.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; _ = TypeAsync(_code.Text ?? string.Empty, _quantity.Text ?? "1"); } };
        // Posted to the UI dispatcher so the first bill and the focus come after attaching has
        // finished.
        AttachedToVisualTree += (_, _) => global::Avalonia.Threading.Dispatcher.UIThread.Post(() => { ShowBill(); _code.Focus(); });
    }

    private static TextBox Box(double width) => new() { Width = width, Height = 44, FontSize = 18, VerticalContentAlignment = VerticalAlignment.Center };

    private static StackPanel Field(string label, TextBox box) => new() { Spacing = 2, Children = { Ui.Text(label, 13, Ui.Muted), box } };

    /// <summary>Adds <paramref name="quantity"/> of the product with this code or barcode; says so when there is none.</summary>
    public Task TypeAsync(string code, string quantity) => Run(async () =>
    {
        // Both boxes are cleared first, so they are empty for the next entry even when nothing is
        // found.
        _code.Text = string.Empty;
        _quantity.Text = "1";
        if (code.Trim().Length == 0) return;
        // A comma counts as the decimal point and parsing is culture-invariant. Text that fails to
        // parse, or a value of zero or less, becomes 1: "2,5" gives 2.5, while "0" or "x" gives 1.
        if (!decimal.TryParse(quantity.Replace(',', '.'), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var amount) || amount <= 0)
            amount = 1;
        var found = await _lookup.FindAsync(code);
        // One match is used as it is, several ask the cashier through ProductListDialog, and none
        // leaves product null.
        var product = found.IsFound ? found.Product : found.NeedsChoice ? await PickAsync(code, found.Candidates) : null;
        // Only an empty lookup beeps and names the typed code.
        if (found.IsEmpty)
        {
            Beep.Play();
            await _dialogs.InformAsync(this, OrderKeyboardEntry.NotFound(code));
        }
        if (product is not null) await AddAsync(product, amount);
    });

    /// <summary>Searches the names for <paramref name="text"/>: one match is added, several are shown above the bill to tap.</summary>
    public Task SearchForAsync(string text) => Run(async () =>
    {
        // The name box and any earlier matches are cleared before searching.
        _name.Text = string.Empty;
        _found.Children.Clear();
        if (text.Trim().Length == 0) return;
        var found = await _lookup.SearchAsync(text);
        // Buttons are made only for two or more matches; each adds one of its product through Run
        // and clears the list.
        foreach (var match in found.Count > 1 ? found : [])
        {
            var tap = new Tap(match.Name, match.Code, TapKind.Secondary) { Width = 220, Height = 56, Margin = new Thickness(4) };
            tap.Click += (_, _) => _ = Run(async () => { _found.Children.Clear(); await AddAsync(match, 1m); });
            _found.Children.Add(tap);
        }
        // A single match is added at once with quantity 1; the quantity box is not read here.
        var product = found.Count == 1 ? found[0] : null;
        if (found.Count == 0)
        {
            Beep.Play();
            await _dialogs.InformAsync(this, OrderKeyboardEntry.NotFound(text));
        }
        if (product is not null) await AddAsync(product, 1m);
    });

    /// <summary>
    /// Shows the candidates on the current dialog layer and awaits the chosen product.
    /// </summary>
    private static Task<ProductInfo> PickAsync(string typed, IReadOnlyList<ProductInfo> candidates) =>
        DialogLayer.Current.ShowAsync(new ProductListDialog(typed, candidates));

    private async Task AddAsync(ProductInfo product, decimal quantity)
    {
        await _order.AddAsync(product, quantity);
        ShowBill();
    }

    private async Task RemoveAsync()
    {
        if (_bill.SelectedLine is not { } line) return;
        // A line not yet sent is simply removed; a confirmed line goes through the controller's
        // cancel path with its id and name.
        if (line.IsNew) await _order.RemoveAsync(line.Id);
        else await _order.CancelConfirmedLineAsync(this, line.Id, line.Name);
        ShowBill();
    }

    private async Task DiscountAsync()
    {
        // An empty bill gets no discount, and a null answer from the number prompt does nothing.
        if (_order.Lines().Count == 0) return;
        if (await _dialogs.NumberAsync(this, "Попуст на целата сметка (%)", 0, 0, 100) is not { } percent) return;
        await _order.ApplyDiscountAsync(this, Guid.Empty, percent, true);
        ShowBill();
    }

    private async Task SendAsync()
    {
        // With no pending round, sending does nothing and the screen is not left.
        if (!_order.HasPendingRound) return;
        var result = await _order.ConfirmRoundAsync();
        // A failed slip print still leaves the screen, after the cashier is told the round was
        // confirmed but the slip was not printed.
        if (!result.Success)
            await _dialogs.InformAsync(this, "Нарачката е потврдена, но слипот не е испечатен:" +
                Environment.NewLine + Environment.NewLine + (result.Message ?? "непозната грешка"));
        await LeaveAsync();
    }

    private async Task PayAsync()
    {
        // A payment that does not complete keeps the sale open and redraws the bill.
        if (await _order.PayAsync(this)) await LeaveAsync();
        else ShowBill();
    }

    private async Task BackAsync()
    {
        // Dismissed keeps the sale open. PayOnlyConfirmed goes through SendAsync, which leaves
        // only if a round was pending. Any other answer leaves at once.
        switch (await _order.AskAboutUnsentAsync(this))
        {
            case UnsentChoice.Dismissed:
                ShowBill();
                break;
            case UnsentChoice.PayOnlyConfirmed:
                await SendAsync();
                break;
            default:
                await LeaveAsync();
                break;
        }
    }

    /// <summary>Leaves the sale: an empty bill is dropped, the guest screen is cleared.</summary>
    public async Task LeaveAsync()
    {
        // A second call returns at once. If the controller's leave throws, the flag is reset so
        // leaving can be tried again, and the exception goes on to the caller.
        if (_left) return;
        _left = true;
        try { await _order.LeaveAsync(this); }
        catch { _left = false; throw; }
        // The guest screen is cleared and Done is raised only after the controller's leave has
        // succeeded.
        AvaloniaGuestScreen.ShowBill(null);
        Done?.Invoke();
    }

    /// <summary>One action at a time; a message meant for the cashier is shown, any other failure logged and shown.</summary>
    private async Task Run(Func<Task> action)
    {
        // A call made while another action runs returns at once, without running its action.
        if (_busy) return;
        _busy = true;
        try { await action(); }
        catch (InvalidOperationException ex) { await _dialogs.InformAsync(this, ex.Message); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Serilog.Log.Error(ex, "Keyboard order action failed");
            await _dialogs.InformAsync(this, "Настана грешка:\n\n" + ex.Message);
        }
        finally { _busy = false; }
        // Focus goes back to the code box only when no dialog is open and the sale has not been
        // left.
        if (DialogLayer.Current?.IsOpen != true && !_left) _code.Focus();
    }

    private void ShowBill()
    {
        _bill.SetLines(_order.Lines(), _order.Total, _order.AmountToPay);
        // Each redraw also sends the current document to the guest screen.
        AvaloniaGuestScreen.ShowBill(_order.Document);
    }

    public bool OnKey(Key key, KeyModifiers modifiers = KeyModifiers.None)
    {
        // Only Shift+F3 maps to the discount, so plain F3 gives null. F7 turns storno on or off
        // and redraws inside the same Run.
        Func<Task>? action = key switch
        {
            Key.F4 => RemoveAsync,
            Key.F3 when modifiers.HasFlag(KeyModifiers.Shift) => DiscountAsync,
            Key.F5 => SendAsync,
            Key.F7 => async () => { await _order.ToggleVoidAsync(this); ShowBill(); },
            Key.F12 => PayAsync,
            Key.Escape => BackAsync,
            _ => null,
        };
        // Up and Down move the bill's selection directly, outside Run, so they work even while an
        // action is busy.
        if (key is Key.Up or Key.Down)
        {
            _bill.MoveSelection(key == Key.Up ? -1 : 1);
            return true;
        }
        // Keys with no action return false, so they are reported as not handled.
        if (action is null) return false;
        _ = Run(action);
        return true;
    }
}
