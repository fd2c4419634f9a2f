using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Screens;

/// <summary>
/// The receipts-first main screen for retail («Сметки»): the open bills are tiles, and a bill
/// opens for editing on the sale screen. Wires <see cref="ReceiptsFloor"/> to the screen.
/// </summary>
public sealed class ReceiptsScreen : Grid, IKeyed
{
    readonly IServiceProvider _services;
    readonly UserInfo _user;
    readonly ReceiptsFloor _floor;
    readonly TextBlock _hint;
    readonly WrapPanel _tiles;
    readonly Tap _discard;
    bool _busy;

    public event Action? LoggedOut;

    public ReceiptsScreen(IServiceProvider services, UserInfo user)
    {
        _services = services;
        _user = user;
        _floor = new ReceiptsFloor(services, services.GetRequiredService<ITillDialogs>(), user);
        RowDefinitions = new RowDefinitions("Auto,*,Auto");
        Background = Ui.Page;

        _hint = new TextBlock
        {
            Text = "Скенирајте или притиснете „Нова сметка“.",
            FontSize = 15,
            Foreground = Ui.Muted,
            Margin = new Thickness(16, 10, 16, 6),
        };
        Children.Add(_hint);

        _tiles = new WrapPanel { Margin = new Thickness(16) };
        var tiles = new ScrollViewer { Content = _tiles };
        Grid.SetRow(tiles, 1);
        Children.Add(tiles);

        // Нова сметка is the first command tile.
        var newBill = Wire(new Tap("Нова сметка", "F2", TapKind.Press), 240, () => Run(NewAsync));
        // «Брза продажба» (F3) is the quick, plain sale on the same receipt floor.
        var quickSale = Wire(new Tap("Брза продажба", "F3"), 240, () => Run(QuickSaleAsync));
        var closedBills = Wire(new Tap("Затворени сметки", "F4", TapKind.Neutral), 240, () => Run(OpenClosedBillsAsync));
        _discard = Wire(new Tap("Откажи сметка", null, TapKind.Neutral, null, 16) { IsVisible = false }, 220,
            () => Run(DiscardAsync));
        // The administration entry sits before Одјава; only supervisors see it.
        var administration = Wire(new Tap("Администрација", null, TapKind.Dark, Ui.Dark), 200,
            () => Run(OpenAdministrationAsync));
        administration.IsVisible = user.IsSupervisor;
        var signOut = Wire(new Tap("Одјава", null, TapKind.Danger, null, 16), 180, () =>
        {
            LoggedOut?.Invoke();
            return Task.CompletedTask;
        });
        var bar = new Grid { Margin = new Thickness(12, 12, 6, 12), Height = 64 };
        var buttons = new Tap[] { newBill, quickSale, closedBills, _discard, administration, signOut };
        foreach (var tap in buttons)
        {
            // Each column is star-sized by its tap's width plus the 6 gap and capped at that
            // width, so a 240 tile asks for at most 246 and shrinks in proportion when the bar is
            // narrow.
            bar.ColumnDefinitions.Add(new ColumnDefinition(tap.Width + 6, GridUnitType.Star)
                { MaxWidth = tap.Width + 6 });
            tap.Width = double.NaN; // fill the slot (the column caps the width)
            tap.Margin = new Thickness(0, 0, 6, 0);
            Grid.SetColumn(tap, bar.ColumnDefinitions.Count - 1);
            bar.Children.Add(tap);
        }
        // A stretching spacer keeps the command tiles at their width, so the buttons don't
        // balloon edge-to-edge.
        bar.ColumnDefinitions.Insert(4, new ColumnDefinition(1, GridUnitType.Star));
        // Every tap after the inserted spacer column moves one column right, so the spacer sits
        // between «Затворени сметки» and «Откажи сметка»; children 0–3 stay in columns 0–3 and
        // children 4–7 go to columns 5–8.
        for (var i = 4; i < bar.Children.Count; i++) Grid.SetColumn(bar.Children[i], i + 1);
        var commands = new Border { Background = Ui.White, Child = bar };
        Grid.SetRow(commands, 2);
        Children.Add(commands);

        TopBarStatus.Attach(services);
        // Loading is posted after attach so the first list fetch runs once the screen is in the
        // visual tree and not inside the constructor.
        AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(() => _ = LoadAsync());
    }

    static Tap Wire(Tap tap, double width, Func<Task> action)
    {
        tap.Width = width;
        tap.Click += async (_, _) => await action();
        return tap;
    }

    // F2 → Нова сметка, F3 → Брза продажба, F4 → Затворени сметки, as on the command tiles.
    public bool OnKey(Key key, KeyModifiers modifiers = KeyModifiers.None)
    {
        switch (key)
        {
            case Key.F2:
                _ = Run(NewAsync);
                return true;
            case Key.F3:
                _ = Run(QuickSaleAsync);
                return true;
            case Key.F4:
                _ = Run(OpenClosedBillsAsync);
                return true;
            default:
                return false;
        }
    }

    async Task Run(Func<Task> action)
    {
        // Only one command runs at a time; a second tap or key while one is awaiting is dropped,
        // not queued, so a double press cannot open two sales.
        if (_busy) { return; }
        _busy = true;
        try { await action(); }
        finally { _busy = false; }
    }

    public async Task LoadAsync()
    {
        var receipts = await _floor.LoadAsync();
        _tiles.Children.Clear();
        for (var i = 0; i < receipts.Count; i++)
        {
            var receipt = receipts[i];
            var (number, status) = ReceiptsFloor.TileOf(receipt, i);
            var mine = _floor.IsMine(receipt);
            // Bills opened by this user show as running, the others as busy.
            var tile = TableTile.Create(number, status, null, mine ? TableState.Running : TableState.Busy, FloorAlert.None, false);
            // Tile taps also go through Run, so resuming a bill is blocked while another command
            // is still running.
            tile.Click += (_, _) => Run(() => ResumeAsync(receipt.Id));
            _tiles.Children.Add(tile);
        }
        _hint.Text = _floor.Hint;
        // Discarding is offered only while at least one open bill exists.
        _discard.IsVisible = receipts.Count > 0;
    }

    async Task NewAsync()
    {
        var document = await _floor.NewAsync(this);
        if (document is not null) { await ShowSaleAsync(document); }
    }

    /// <summary>«Брза продажба» — a fresh plain sale on its own full-screen sale surface; when it
    /// is done the bill list is shown and reloaded.</summary>
    async Task QuickSaleAsync()
    {
        var window = MainWindow.Current;
        // Without a main window no bill is created at all, so no empty document is left open.
        var document = window is null ? null : await _floor.NewAsync(this);
        if (window is not null && document is not null)
        {
            var screen = new QuickSaleScreen(_services, _user, document);
            var done = new TaskCompletionSource<bool>();
            screen.Done += paid => done.TrySetResult(paid);
            window.Show(screen, "Брза продажба", _user.DisplayName);
            // The bill list stays hidden until the quick sale reports it is done, whether paid or
            // not.
            await done.Task;
            window.Show(this, "Сметки", _user.DisplayName);
        }
        await LoadAsync(); // refresh now, in case the ribbon's back-to-home isn't what ends this
    }

    async Task ResumeAsync(Guid documentId)
    {
        var document = await _floor.ResumeAsync(documentId);
        await ShowSaleAsync(document);
    }

    async Task ShowSaleAsync(Document document)
    {
        var window = MainWindow.Current;
        if (window is not null)
        {
            var sale = new OrderKeyboardScreen(_services, _user, document);
            // The sale screen's Done event is turned into a task so the bill list returns only
            // after the sale ends.
            var done = new TaskCompletionSource();
            sale.Done += () => done.TrySetResult();
            window.Show(sale, "Продавница", _user.DisplayName);
            await done.Task;
            window.Show(this, "Сметки", _user.DisplayName);
        }
        await LoadAsync(); // refresh now, in case the ribbon's back-to-home isn't what ends this
    }

    async Task DiscardAsync()
    {
        if (await _floor.DiscardAsync(this)) { await LoadAsync(); }
    }

    async Task OpenClosedBillsAsync()
    {
        await DialogLayer.Current.ShowAsync<string>(new ClosedBillsDialog(_services, _user));
        await LoadAsync();
    }

    /// <summary>
    /// Opens the administration on top of the bills. On leaving it, a restaurant terminal goes to
    /// its home screen; a retail terminal returns to its receipts floor.
    /// </summary>
    async Task OpenAdministrationAsync()
    {
        var window = MainWindow.Current;
        if (window is null) { return; }
        await window.OpenAdministrationAsync(_user, () =>
        {
            // The terminal kind is read when administration closes, not when it opens.
            if (_services.GetRequiredService<TerminalSettings>().IsRestaurant)
            {
                window.ShowHome(_user); // the restaurant has no receipts floor to return to
                return;
            }
            window.Show(this, "Сметки", _user.DisplayName);
            // The reload is not awaited because the close callback is synchronous.
            _ = LoadAsync();
        });
    }
}
