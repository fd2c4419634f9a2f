/*
 * Shows a dialog that lists products in a four-column table and returns the one the user chooses.
 * The products come either from a fixed candidate list passed in or from a live search of the
 * master data store. Both constructors build the same layout through Body and fill it through
 * ShowRows, which resets the highlight to the first row. In search mode, each text change restarts
 * a 150 ms delay before SearchAsync runs, and a version counter throws away results from any
 * search that a newer one has overtaken. Choosing by button, Enter, double click or a click on the
 * already highlighted row closes the dialog with that product; Cancel closes it with null.
 */
namespace ZalmeVex.Avalonia.Dialogs;

using System.Globalization;
using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Input;
using global::Avalonia.Layout;
using global::Avalonia.Media;
using Core.Domain;
using Core.Ports;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Till;

/// <summary>Листа на артикли: пребарај и избери.</summary>
public sealed class ProductListDialog : Dialog<ProductInfo>
{
    private static readonly IBrush Marked = Ui.Brush("#DCE8F7");

    /// <summary>
    /// Null in picker mode, which is how SearchAsync and ChooseAsync tell the two modes apart.
    /// </summary>
    private readonly IMasterDataStore? _products;
    private readonly bool _picker;
    private readonly TextBox _search;
    private readonly Tap _choose;
    private readonly StackPanel _rows = new();
    /// <summary>
    /// Cancels the pending typing delay, so only the latest keystroke leads to a search.
    /// </summary>
    private CancellationTokenSource? _typing;
    /// <summary>
    /// Holds the latest search task, so ChooseAsync can see whether results are still on their way.
    /// </summary>
    private Task? _pending;
    private int _version;

    /// <summary>
    /// Kept in the same order as the borders in _rows, so _highlight indexes both lists; -1 means
    /// there are no rows.
    /// </summary>
    private IReadOnlyList<ProductInfo> _shown = Array.Empty<ProductInfo>();
    private int _highlight = -1;

    /// <summary>Ново барање: понудена листа со сите слични артикли.</summary>
    public ProductListDialog(string typed, IReadOnlyList<ProductInfo> candidates)
        : base(width: 820)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        // Picker mode changes the name column header and shows stock with three fixed decimals.
        _picker = true;
        _choose = new Tap("Избери", null, TapKind.Primary) { Width = 200, Height = 58 };
        Child = Body($"„{typed}“ — {candidates.Count} артикли", null);
        ShowRows(candidates);
    }

    /// <summary>Преглед на артиклите во локалната база со пребарување.</summary>
    public ProductListDialog(IMasterDataStore products, string startWith)
        : base(width: 920)
    {
        _products = products;
        _choose = new Tap("Додади", null, TapKind.Primary) { Width = 200, Height = 58 };
        _search = new TextBox { Text = startWith, FontSize = 18, Height = 46, VerticalContentAlignment = global::Avalonia.Layout.VerticalAlignment.Center };
        // Every keystroke replaces _pending with a new delayed search.
        _search.TextChanged += (_, _) => _pending = SearchSoonAsync();
        Child = Body("Продукти", _search);

        // Focus is posted to the dispatcher after attachment, and the caret is put after the start
        // text so typing appends to it.
        AttachedToVisualTree += (_, _) => global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _search.Focus();
            _search.CaretIndex = _search.Text?.Length ?? 0;
        });
        // The first search runs on startWith at once, without the typing delay.
        _pending = SearchAsync();
    }

    private DockPanel Body(string title, TextBox? search)
    {
        // Заглавје + пребарување + заглавен ред одат над листата, а копчињата под неа.
        StackPanel head = new() { Spacing = 6, Margin = new Thickness(0, 0, 0, 10) };
        head.Children.Add(Caption(title));
        if (search is not null)
        {
            head.Children.Add(Ui.Text("Шифра / Баркод / Опис", 13, Ui.Muted));
            head.Children.Add(search);
        }
        // The header uses the same Row grid as the data rows, so the columns line up.
        head.Children.Add(Row("Шифра", _picker ? "Артикл" : "Опис", "Цена", "Залиха", FontWeight.Bold));

        DockPanel buttons = new() { Margin = new Thickness(0, 12, 0, 0) };
        Tap close = new("Откажи", null, TapKind.Secondary) { Width = 200, Height = 58, Margin = new Thickness(10, 0, 0, 0) };
        close.Click += (_, _) => Close(null);
        // Body runs once per constructor, so this handler is attached only once.
        _choose.Click += async (_, _) => await ChooseAsync();
        DockPanel.SetDock(close, Dock.Right);
        // In picker mode the choose button sits at the left. Otherwise it docks right, just inside
        // Cancel.
        DockPanel.SetDock(_choose, _picker ? Dock.Left : Dock.Right);
        buttons.Children.Add(close);
        buttons.Children.Add(_choose);
        buttons.Children.Add(new Border()); // го пополнува остатокот од редот

        DockPanel panel = new() { Height = 560 };
        DockPanel.SetDock(head, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);
        panel.Children.Add(head);
        panel.Children.Add(buttons);
        panel.Children.Add(new Border
        {
            BorderBrush = Ui.Line,
            BorderThickness = new Thickness(1),
            Child = new ScrollViewer { Content = _rows },
        });
        return panel;
    }

    private async Task SearchSoonAsync()
    {
        _typing?.Cancel();
        _typing = new CancellationTokenSource();
        try
        {
            // Cancelling the token makes Task.Delay throw. For example, typing "ab" and then "abc"
            // within 150 ms searches only "abc".
            await Task.Delay(150, _typing.Token);
            await SearchAsync();
        }
        catch (TaskCanceledException)
        {
            // Победува појмот што е напишан последен.
        }
    }

    private async Task SearchAsync()
    {
        if (_products is null)
        {
            return;
        }

        // If search 3 finishes after search 4 has started, 3 no longer equals _version and its
        // results are dropped.
        int version = ++_version;
        IReadOnlyList<ProductInfo> found = await ProductCatalogueSearch.FindAsync(_products, _search?.Text);
        if (version == _version)
        {
            ShowRows(found);
        }
    }

    private void ShowRows(IReadOnlyList<ProductInfo> products)
    {
        _shown = products;
        _rows.Children.Clear();
        for (int i = 0; i < products.Count; i++)
        {
            ProductInfo product = products[i];
            // A copy of the index is taken for each row so that each handler keeps its own row
            // number.
            int index = i;
            // Stock 1234.5 shows as "1,234.500" in picker mode and as "1,234.5" when browsing.
            string stock = _picker
                ? product.Stock.Value.ToString("#,##0.000", CultureInfo.InvariantCulture)
                : product.Stock.Value.ToString("#,##0.###", CultureInfo.InvariantCulture);
            Grid row = Row(product.Code, product.Name, MoneyText.Format(product.Price), stock, FontWeight.Normal);

            Border rowBorder = new()
            {
                Child = row,
                Cursor = new Cursor(StandardCursorType.Hand),
                BorderBrush = Ui.Brush("#E4E9EE"),
                BorderThickness = new Thickness(0, 0, 0, 1),
            };
            rowBorder.PointerPressed += (_, point) =>
            {
                // A double click, or a click on the row that is already highlighted, chooses that
                // product.
                if (point.ClickCount >= 2 || index == _highlight)
                {
                    Close(product);
                    return;
                }

                _highlight = index;
                Highlight();
            };
            _rows.Children.Add(rowBorder);
        }

        // A new list always starts with its first row highlighted, or with none if the list is
        // empty.
        _highlight = products.Count > 0 ? 0 : -1;
        Highlight();
        _choose.Enabled = products.Count > 0;
    }

    private void Highlight()
    {
        for (int i = 0; i < _rows.Children.Count; i++)
        {
            if (_rows.Children[i] is Border row)
            {
                row.Background = i == _highlight ? Marked : Ui.White;
                if (i == _highlight)
                {
                    // Scrolls the ScrollViewer so that a row moved by the arrow keys stays
                    // visible.
                    row.BringIntoView();
                }
            }
        }
    }

    private async Task ChooseAsync()
    {
        // Ако корисникот пребрзо тапна, прво доврши го тековното пребарување.
        if (_pending is { IsCompleted: false } && _products is not null)
        {
            _typing?.Cancel();
            await SearchAsync();
        }

        // Does nothing when the list is empty or the highlight is out of range.
        if (_highlight >= 0 && _highlight < _shown.Count)
        {
            Close(_shown[_highlight]);
        }
    }

    private static Grid Row(string code, string name, string price, string stock, FontWeight weight)
    {
        Grid row = new()
        {
            Height = 46,
            Margin = new Thickness(10, 0),
            ColumnDefinitions = new ColumnDefinitions("120,*,110,110"),
        };

        string[] values = { code, name, price, stock };
        for (int i = 0; i < 4; i++)
        {
            TextBlock cell = Ui.Text(values[i], 16, weight: weight);
            cell.TextTrimming = TextTrimming.CharacterEllipsis;
            cell.HorizontalAlignment = i >= 2 ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            Grid.SetColumn(cell, i);
            row.Children.Add(cell);
        }

        return row;
    }

    /// <summary>Стрелките горе/долу го менуваат избраниот ред; Enter го избира.</summary>
    public override bool OnKey(Key key, KeyModifiers modifiers = KeyModifiers.None)
    {
        switch (key)
        {
            case Key.Up when _shown.Count > 0:
                // Up stops at the first row and Down stops at the last; neither wraps around.
                _highlight = Math.Max(0, _highlight - 1);
                Highlight();
                return true;
            case Key.Down when _shown.Count > 0:
                _highlight = Math.Min(_shown.Count - 1, _highlight + 1);
                Highlight();
                return true;
            case Key.Enter:
                // The choice runs without being awaited, and the key is reported as handled right
                // away.
                _ = ChooseAsync();
                return true;
        }

        // Any other key goes to the base dialog.
        return base.OnKey(key, modifiers);
    }
}
