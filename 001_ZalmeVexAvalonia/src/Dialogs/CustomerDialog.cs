/*
 * Lets the user set a bill's buyer by searching the customer store, picking a result, choosing no
 * buyer, cancelling, or creating a new customer. Each text change restarts a 250 ms delay, and
 * only the last one runs a search. The search replaces the row list with up to 100 results and
 * clears the mark. _shown, _rows.Children and _marked are shared by index: a press marks a row and
 * enables the choose button, and a second press or double click closes with that customer.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Dialogs;

/// <summary>
/// The buyer of a bill. Search runs against the customer store as the user types.
/// Creating a buyer opens the regular card, prefilled with what was searched, and
/// hands back the stored customer.
/// </summary>
public sealed class CustomerDialog : Dialog<CustomerPick>
{
    /// <summary>
    /// Background of the marked row; every other row is reset to Ui.White in Mark.
    /// </summary>
    private static readonly IBrush Marked = Ui.Brush("#DCE8F7");

    private readonly ICustomerStore _customers;
    private readonly long _userId;
    private readonly TextBox _search = Field();
    private readonly StackPanel _rows = new();
    private readonly Tap _choose = new("Избери", null, TapKind.Primary, null, 17) { Width = 230, Height = 58 };
    /// <summary>
    /// Holds the same customers as _rows.Children, in the same order, so one index addresses both.
    /// </summary>
    private IReadOnlyList<CustomerInfo> _shown = [];
    /// <summary>
    /// Index into _shown of the highlighted row; -1 means nothing is marked and the choose button
    /// stays disabled.
    /// </summary>
    private int _marked = -1;
    /// <summary>
    /// Source for the pending delayed search; each keystroke cancels the previous one before
    /// replacing it.
    /// </summary>
    private CancellationTokenSource? _typing;

    public CustomerDialog(ICustomerStore customers, UserInfo user) : base(width: 960)
    {
        _customers = customers;
        _userId = user.Id;
        // The task is discarded; SearchSoonAsync itself swallows the cancellation caused by later
        // keystrokes.
        _search.TextChanged += (_, _) => _ = SearchSoonAsync();

        var head = new Border
        {
            Background = Ui.Face,
            BorderBrush = Ui.Line,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = Row("Назив", "ЕДБ", "Град", FontWeight.Bold),
        };
        DockPanel.SetDock(head, Dock.Top);

        // The head docks to the top and the ScrollViewer, added last, fills the rest, so the
        // column titles stay put while rows scroll.
        var frame = new DockPanel { Children = { head, new ScrollViewer { Content = _rows } } };
        var grid = new Border { BorderBrush = Ui.Line, BorderThickness = new Thickness(1), Child = frame };

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16,
            Margin = new Thickness(0, 4, 0, 10),
        };
        _choose.Click += (_, _) => Choose();
        _choose.Enabled = false;
        var create = new Tap("Нов купувач", null, TapKind.Accent, null, 16) { Width = 200, Height = 58 };
        create.Click += (_, _) => _ = CreateAsync();
        var anonymous = new Tap("Без купувач", null, TapKind.Secondary, null, 16) { Width = 200, Height = 58 };
        // A pick holding null means the bill has no buyer, unlike Close(null) below, which means
        // the dialog was cancelled.
        anonymous.Click += (_, _) => Close(new CustomerPick(null));
        var cancel = new Tap("Откажи", null, TapKind.Mute, null, 17) { Width = 200, Height = 58 };
        cancel.Click += (_, _) => Close(null);
        buttons.Children.Add(_choose);
        buttons.Children.Add(create);
        buttons.Children.Add(anonymous);
        buttons.Children.Add(cancel);

        var top = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 0, 10) };
        top.Children.Add(Caption("Купувач на сметката", 19));
        top.Children.Add(Label("Пребарај по назив или ЕДБ"));
        top.Children.Add(_search);

        // top and buttons dock to the top in the order they are added; grid, added last, fills
        // what remains of the 600 height.
        var root = new DockPanel { Height = 600 };
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Top);
        root.Children.Add(top);
        root.Children.Add(buttons);
        root.Children.Add(grid);
        Child = root;

        AttachedToVisualTree += (_, _) =>
            Dispatcher.UIThread.Post(() => _search.Focus());
        // Runs a search with empty text so the list is filled before anything is typed.
        _ = SearchAsync();
    }

    private static TextBox Field() => new()
    {
        FontSize = 17,
        Height = 44,
        VerticalContentAlignment = VerticalAlignment.Center,
    };

    private static TextBlock Label(string text)
    {
        var block = Ui.Text(text, 13, Ui.Muted);
        block.Margin = new Thickness(0, 4, 0, 0);
        return block;
    }

    private static Grid Row(string name, string edb, string city, FontWeight weight)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,150,150"),
            Margin = new Thickness(10, 0),
            Height = 46,
        };

        // Each cell text is paired with its column: the star column takes the leftover width and
        // the other two are fixed at 150.
        foreach (var (text, column) in new (string, int)[] { (name, 0), (edb, 1), (city, 2) })
        {
            var cell = new TextBlock
            {
                Text = text,
                FontSize = 15,
                FontWeight = weight,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = Ui.Ink,
            };
            Grid.SetColumn(cell, column);
            grid.Children.Add(cell);
        }

        return grid;
    }

    private async Task SearchSoonAsync()
    {
        _typing?.Cancel();
        _typing = new CancellationTokenSource();
        try
        {
            // Keystrokes at 0, 100 and 200 ms cancel the first two delays, so one search runs at
            // 450 ms.
            await Task.Delay(250, _typing.Token);   // wait until typing stops
            await SearchAsync();
        }
        catch (TaskCanceledException)
        {
            // A newer keystroke arrived; that search is the one that counts.
        }
    }

    private async Task SearchAsync()
    {
        // Null text is searched as an empty string, and at most 100 results are asked for.
        _shown = await _customers.SearchAsync(_search.Text ?? string.Empty, 100);
        // The old mark pointed into the previous list, so it is dropped along with the old rows.
        _marked = -1;
        _rows.Children.Clear();

        for (var i = 0; i < _shown.Count; i++)
        {
            var customer = _shown[i];
            // A per-iteration copy, because a for loop's i is shared and every handler would
            // otherwise see its final value.
            var index = i;

            var line = new Border
            {
                Child = Row(customer.Name, customer.Edb, customer.City, FontWeight.Normal),
                Background = Ui.White,
                BorderBrush = Ui.Brush("#E4E9EE"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            line.PointerPressed += (_, e) =>
            {
                // A second press on the marked line chooses it, like a double tap.
                if (e.ClickCount >= 2 || index == _marked) Close(new CustomerPick(customer));
                else Mark(index);
            };
            _rows.Children.Add(line);
        }

        // Stays disabled until Mark is called for a row of the new list.
        _choose.Enabled = false;
    }

    private void Mark(int index)
    {
        _marked = index;
        for (var i = 0; i < _rows.Children.Count; i++)
        {
            // Only Border children are touched; row i's border is coloured by comparing i with the
            // marked index.
            if (_rows.Children[i] is Border border)
                border.Background = i == index ? Marked : Ui.White;
        }
        _choose.Enabled = index >= 0;
    }

    private void Choose()
    {
        // The bounds check ignores a mark that does not fit the current results.
        if (_marked >= 0 && _marked < _shown.Count)
            Close(new CustomerPick(_shown[_marked]));
    }

    /// <summary>
    /// Opens the regular card, prefilled with what was searched so far, and
    /// chooses the customer it hands back.
    /// </summary>
    private async Task CreateAsync()
    {
        var card = new NewCustomerDialog(_customers, _userId, _search.Text);
        var created = await DialogLayer.Current.ShowAsync<CustomerInfo>(card);
        // A null result from the card leaves this dialog open with its search intact.
        if (created is not null) Close(new CustomerPick(created));
    }
}
