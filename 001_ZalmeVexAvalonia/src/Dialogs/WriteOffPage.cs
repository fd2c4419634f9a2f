/*
 * Records stock lost without payment ("Кало-растур"), with a WriteOffSession built from the
 * master-data store, SalesService and current user holding the document and its lines. When
 * attached, the page opens the session, runs a first search, draws the lines and focuses the
 * search box. Search-box typing triggers a search after a 200 ms pause. An added line comes from
 * the selected catalogue row or from the typed text. Saving asks the session for a document
 * number, shows it in a toast and closes the page. Keys F4, F12, Enter, Up and Down drive the same
 * actions without the mouse.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Admin;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;
using ProductInfo = ZalmeVex.Core.Ports.ProductInfo;

namespace ZalmeVex.Avalonia.Dialogs;

/// <summary>
/// "Кало-растур" — stock written off with no money taken: lines are added from the catalogue
/// and saved as one document.
/// </summary>
public sealed class WriteOffPage : PageDialog
{
    private readonly AdminContext _context;
    private readonly WriteOffSession _session;
    private readonly TextBox _search;
    private readonly TextBox _quantity;
    private readonly CatalogueList _products;
    private readonly BillPanel _bill;
    private readonly Tap _save;
    /// <summary>
    /// The pending delayed search; it is cancelled and replaced on each keystroke.
    /// </summary>
    private CancellationTokenSource? _typing;

    public WriteOffPage(AdminContext context) : base("Кало-растур", 1240, 760)
    {
        ArgumentNullException.ThrowIfNull(context);
        _context = context;
        _session = new WriteOffSession(context.Services.GetRequiredService<IMasterDataStore>(),
            context.Services.GetRequiredService<ZalmeVex.Core.Application.SalesService>(), context.User);

        _search = new TextBox { FontSize = 16, Height = 42, Width = 360, VerticalContentAlignment = VerticalAlignment.Center };
        _quantity = new TextBox { FontSize = 16, Height = 42, Width = 110, Text = "1", VerticalContentAlignment = VerticalAlignment.Center };
        _products = new CatalogueList(new CatalogueColumn("Шифра", "110"), new CatalogueColumn("Опис", "*"),
            new CatalogueColumn("Цена", "110", true), new CatalogueColumn("Залиха", "100", true));
        // The bill is 400 wide on windows narrower than 1200 and 470 otherwise; with no window,
        // 1366 is assumed, which gives 470.
        _bill = new BillPanel(sendable: false) { Width = (MainWindow.Current?.Bounds.Width ?? 1366) < 1200 ? 400 : 470, Margin = new Thickness(14, 0, 0, 0) };

        var add = new Tap("Додади", null, TapKind.Primary, null, 15) { Width = 150, Height = 42, VerticalAlignment = VerticalAlignment.Bottom };
        add.Click += async (_, _) => await AddAsync();
        var entry = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, Margin = new Thickness(0, 0, 0, 10) };
        entry.Children.Add(Field("Артикл (назив, шифра, баркод)", _search));
        entry.Children.Add(Field("Количина", _quantity));
        entry.Children.Add(add);

        // The debounced search is started but not awaited, so the handler returns at once.
        _search.TextChanged += (_, _) => SearchSoonAsync();
        _products.Activated += () => AddAsync();

        var left = new DockPanel();
        DockPanel.SetDock(entry, Dock.Top);
        left.Children.Add(entry);
        DockPanel.SetDock(_bill, Dock.Right);
        left.Children.Add(_bill);
        left.Children.Add(_products);

        Body = left;

        var delete = new Tap("Избриши", "F4", TapKind.Danger) { Width = 190, Height = 56, HorizontalAlignment = HorizontalAlignment.Left };
        delete.Click += async (_, _) => await RemoveAsync();
        SetFooter(delete);
        _save = AddButton("Сними", SaveAsync, TapKind.Primary, 170, "F12");
        CloseButton.Label = "Откажи";

        // Runs on every close, including the one that follows a successful save.
        Closed += () => _session.CancelAsync();
        AttachedToVisualTree += async (_, _) =>
        {
            // The session is opened first because ShowLines and AddAsync do nothing while Document
            // is null.
            await _session.OpenAsync();
            await SearchAsync();
            ShowLines();
            // Focus is queued on the UI thread, so it runs after this handler finishes.
            global::Avalonia.Threading.Dispatcher.UIThread.Post(() => _search.Focus());
        };
    }

    private static StackPanel Field(string label, Control box)
    {
        var panel = new StackPanel { Spacing = 2 };
        panel.Children.Add(Ui.Text(label, 13, Ui.Muted, FontWeight.Regular));
        panel.Children.Add(box);
        return panel;
    }

    private async Task SearchSoonAsync()
    {
        // For example, if "a" then "ab" are typed within 200 ms, the first delay is cancelled and
        // only "ab" is searched.
        _typing?.Cancel();
        _typing = new CancellationTokenSource();
        var token = _typing.Token;
        // Only the delay observes the token; once it has passed, SearchAsync runs to the end even
        // if newer typing arrives.
        try { await Task.Delay(200, token); await SearchAsync(); } catch (TaskCanceledException) { }
    }

    private async Task SearchAsync()
    {
        var products = await _session.SearchAsync(_search.Text);
        // Stock uses "0.###": 3 shows as "3", 2.5 as "2.5" and 1.23456 as "1.235".
        _products.SetRows(products.Select(p => new CatalogueRow(p, [p.Code, p.Name, MoneyText.Format(p.Price), p.Stock.Value.ToString("0.###")])));
    }

    private async Task AddAsync()
    {
        if (_session.Document is null) return;
        // The selected row wins; otherwise the typed text is looked up, and if nothing is found
        // the inputs stay untouched.
        var product = _products.SelectedTag as ProductInfo ?? await _session.FindTypedAsync(_search.Text);
        if (product is null) return;

        await _session.AddAsync(product, WriteOffSession.ReadQuantity(_quantity.Text));
        // Clears the inputs for the next line: empty search, quantity 1, focus back on search.
        _search.Text = string.Empty;
        _quantity.Text = "1";
        _search.Focus();
        ShowLines();
    }

    private void ShowLines()
    {
        if (_session.Document is null) return;
        // Each view keeps the line Id, which RemoveAsync reads back through SelectedLine.
        _bill.SetLines(_session.Lines.Select(l => new BillLineView(l.Id, l.Name, l.Quantity.Value, l.UnitPrice.Amount, l.Total.Amount)).ToList(), _session.Total.Amount);
        _save.Enabled = _session.CanSave;
    }

    private async Task RemoveAsync()
    {
        var selected = _bill.SelectedLine;
        if (selected is null) return;

        await _session.RemoveAsync(selected.Id);
        ShowLines();
    }

    private async Task SaveAsync()
    {
        // Checked again here because F12 reaches this method without going through the button's
        // Enabled state.
        if (!_session.CanSave) return;

        var number = await _session.SaveAsync(_context.Dialogs, this);
        // A null number means nothing was saved, so the page stays open with its lines.
        if (number is null) return;

        _context.Dialogs.Toast(this, WriteOffSession.SavedText(number.Value));
        Close();
    }

    /// <summary>
    /// The element holding keyboard focus in this page's top level, or null when detached.
    /// </summary>
    private IInputElement? Focused => TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();

    /// <summary>
    /// Adds directly through the session, skipping the Document check and the input boxes.
    /// </summary>
    internal async Task AddForShotAsync(ProductInfo product, decimal quantity)
    {
        await _session.AddAsync(product, quantity);
        ShowLines();
    }

    public override bool OnKey(Key key, KeyModifiers modifiers = KeyModifiers.None)
    {
        switch (key)
        {
            // The tasks are started without awaiting, and the key counts as handled at once.
            case Key.F4: RemoveAsync(); return true;
            case Key.F12: SaveAsync(); return true;
            case Key.Enter:
                // Enter in Quantity adds the line; anywhere else it moves to Quantity.
                if (Focused == _quantity) { AddAsync(); return true; }
                _quantity.Focus();
                // Selects the whole quantity so that typing replaces it.
                _quantity.SelectAll();
                return true;
            case Key.Down:
                // Down enters the list from the search box when it has rows, or steps within it
                // once a row is selected.
                if ((Focused == _search && _products.Count > 0) || _products.SelectedIndex >= 0) { _products.Step(1); return true; }
                break;
            case Key.Up:
                // Up only moves within the list after a row is selected; otherwise the key goes to
                // the base handler.
                if (_products.SelectedIndex >= 0) { _products.Step(-1); return true; }
                break;
        }
        return base.OnKey(key, modifiers);
    }
}
