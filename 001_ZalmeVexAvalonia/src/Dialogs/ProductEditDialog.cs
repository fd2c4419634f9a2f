/*
 * Builds a modal edit form for one catalog entry, or for a new product when no entry is given, and
 * hands the actual save to ProductsEditing. The constructor lays out the fields and disables them
 * all when the entry is not local. Once the dialog is attached to the visual tree, LoadAsync fills
 * the group and VAT lists, then either copies the entry's values or suggests the next numeric
 * code. SaveAsync reads the controls back into a CatalogDraft, using the group list and the rate
 * list kept in the VAT combo's Tag to map selected indexes to ids and groups. A _busy flag keeps
 * Enter, F12 and the button from starting overlapping catalog saves. The dialog closes with "ok"
 * on success and with null on cancel.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Dialogs;

/// <summary>
/// Product edit pane (code, description, short name, group, price incl tax, VAT group,
/// unit, Macedonian). Local products save to the own catalog; Stratus products are
/// read-only with a note. Esc is the dialog-wide close; Enter or F12 saves.
/// </summary>
public sealed class ProductEditDialog : Dialog<string>
{
    private readonly ICatalogEditor _catalog;
    private readonly IMasterDataStore _masterData;
    private readonly ITillDialogs _dialogs;
    private readonly VatRules _vatRules;
    private readonly CatalogEntry? _entry;
    private readonly bool _editable;

    private readonly TextBox _code;
    private readonly TextBox _name;
    private readonly TextBox _shortName;
    private readonly ComboBox _group;
    private readonly TextBox _price;
    private readonly ComboBox _vat;
    private readonly TextBox _uom;
    private readonly CheckBox _madeInMk;
    private readonly Tap _newGroup;
    private readonly Tap _save;
    private List<ProductGroupInfo> _groups = [];
    private bool _busy;

    public ProductEditDialog(
        ICatalogEditor catalog,
        IMasterDataStore masterData,
        ITillDialogs dialogs,
        VatRules vatRules,
        CatalogEntry? entry)
        : base(620)
    {
        _catalog = catalog;
        _masterData = masterData;
        _dialogs = dialogs;
        _vatRules = vatRules;
        _entry = entry;
        // A null entry means a new product, which is always editable; an existing entry is
        // editable only when IsLocal is set.
        _editable = entry is null || entry.IsLocal;

        _code = Box();
        _name = Box();
        _shortName = Box();
        _group = Combo();
        _price = Box();
        _vat = Combo();
        _uom = Box();
        _madeInMk = new CheckBox { Content = "Македонски производ", FontSize = 15, VerticalAlignment = VerticalAlignment.Center };
        _newGroup = new Tap("Нова", null, fontSize: 15) { Width = 110, Height = 46 };
        _save = new Tap("Зачувај", "F12", TapKind.Primary, null, 17) { Width = 190, Height = 58 };

        var title = Caption(entry is null ? "Нов продукт" :
            _editable ? $"Артикл — {entry.Name}" : $"{entry.Name} (од Stratus)", 19);
        title.Margin = new global::Avalonia.Thickness(0, 0, 0, 8);

        var column = new StackPanel { Spacing = 2 };
        column.Children.Add(Field("Шифра", _code));
        column.Children.Add(Field("Опис", _name));
        // Holds the description as it was before the latest change, so ShortNameFollowing receives
        // the old description, the new one and the current short name together.
        var previousName = string.Empty;
        _name.TextChanged += (_, _) =>
        {
            _shortName.Text = ProductsEditing.ShortNameFollowing(previousName, _name.Text, _shortName.Text);
            previousName = _name.Text ?? string.Empty;
        };
        column.Children.Add(Field("Краток назив (за копче)", _shortName));
        _newGroup.Click += async (_, _) => await NewGroupAsync();
        column.Children.Add(Pair(Field("Група", _group), _newGroup, "*,Auto"));
        column.Children.Add(Pair(Field("Цена со ДДВ", _price), Field("ДДВ група", _vat), "*,*"));
        column.Children.Add(Pair(Field("Единица", _uom), _madeInMk, "*,*"));
        column.Children.Add(new TextBlock
        {
            Text = ProductsEditing.OriginText(_editable),
            FontSize = 14,
            Foreground = Ui.Muted,
            TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
            Margin = new global::Avalonia.Thickness(0, 8, 0, 0),
        });

        // Non-editable entries show only this button, relabelled from cancel to close, because
        // _save is hidden just below.
        var close = new Tap(_editable ? "Откажи" : "Затвори", "Esc") { Width = 170, Height = 58 };
        close.Click += (_, _) => Close(null);
        _save.Click += async (_, _) => await SaveAsync();
        _save.IsVisible = _editable;
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new global::Avalonia.Thickness(0, 14, 0, 0),
        };
        actions.Children.Add(_save);
        actions.Children.Add(close);

        // Caps the pane at the main window's height minus 80, or at 688 when there is no current
        // window, so the fields scroll while the title and actions stay docked.
        var inner = new DockPanel { MaxHeight = (MainWindow.Current?.Bounds.Height ?? 768) - 80 };
        DockPanel.SetDock(title, Dock.Top);
        DockPanel.SetDock(actions, Dock.Bottom);
        inner.Children.Add(title);
        inner.Children.Add(actions);
        // Added last, so the DockPanel gives the scroller whatever space remains between the title
        // and the actions.
        inner.Children.Add(new ScrollViewer { Content = column });
        Child = inner;

        // Non-local entries keep every input disabled, which leaves the values visible but
        // unchangeable.
        foreach (var editable in new Control[] { _code, _name, _shortName, _price, _uom, _group, _vat, _madeInMk })
            editable.IsEnabled = _editable;
        _newGroup.Enabled = _editable;

        // Loading is deferred until the dialog is attached, and it runs again on every later
        // attach.
        AttachedToVisualTree += async (_, _) => await LoadAsync();
    }

    // --- Loading ---

    private async Task LoadAsync()
    {
        await ShowGroupsAsync();

        var rates = ProductsEditing.AllowedRates(_vatRules).ToList();
        // If the entry's stored VAT group is not among the allowed rates, the matching rate from
        // the full rate table is appended, so the current value can still be shown and saved
        // unchanged.
        if (_entry is not null && rates.All(r => r.Group != _entry.VatGroup))
        {
            var stored = _vatRules.Rates.FirstOrDefault(r => r.Group == _entry.VatGroup);
            if (stored is not null) rates.Add(stored);
        }
        _vat.ItemsSource = rates.Select(ProductsEditing.RateText).ToList();
        // Tag holds the VatRate list in the same order as the displayed texts, and SaveAsync maps
        // the selected index back through it.
        _vat.Tag = rates;

        if (_entry is not null)
        {
            _code.Text = _entry.Code;
            _name.Text = _entry.Name;
            // Set after the description, because assigning _name fires the TextChanged handler.
            // This assignment overrides whatever that handler produced.
            _shortName.Text = string.IsNullOrEmpty(_entry.ShortName) ? _entry.Name : _entry.ShortName;
            _price.Text = ProductsEditing.PriceText(_entry.Price);
            _uom.Text = _entry.Uom;
            _madeInMk.IsChecked = _entry.MadeInMk;
            // Index 0 of the group combo is the no-group entry, so real groups are offset by one.
            // An unknown id gives FindIndex -1, which becomes 0 after the +1, and a group at
            // _groups[2] becomes index 3.
            _group.SelectedIndex = _entry.GroupId is null
                ? 0
                : Math.Max(0, _groups.FindIndex(g => g.Id == _entry.GroupId) + 1); // 0 = без група
            // An unmatched VAT group falls back to the first rate.
            _vat.SelectedIndex = Math.Max(0, rates.FindIndex(r => r.Group == _entry.VatGroup));
        }
        else
        {
            var existing = await _catalog.ListAsync();
            // Non-numeric codes count as 0. For example, codes "12", "A7" and "40" give a
            // suggestion of "41", and an empty catalog gives "1".
            var max = existing.Select(e => long.TryParse(e.Code, out var n) ? n : 0L).DefaultIfEmpty(0).Max();
            _code.Text = (max + 1).ToString(CultureInfo.InvariantCulture);
            _price.Text = MoneyText.Format(Money.Zero);
            _uom.Text = "ком";
            _vat.SelectedIndex = rates.Count > 0 ? 0 : -1;
        }

        // Post queues the focus call on the UI thread instead of focusing inline during loading.
        if (_editable)
            Dispatcher.UIThread.Post(() => _name.Focus());
    }

    private async Task ShowGroupsAsync()
    {
        var groups = await _masterData.GetGroupsAsync();
        _groups = groups.ToList();
        _group.ItemsSource = new[] { "(без група)" }.Concat(_groups.Select(g => g.Name)).ToList();
        // Resets the selection to no group; callers then choose the group they want.
        _group.SelectedIndex = 0;
    }

    private async Task NewGroupAsync()
    {
        // Stops when the button is disabled or when ProductsEditing reports that no group was
        // created.
        if (!_newGroup.Enabled || !await ProductsEditing.NewGroupAsync(_catalog, _dialogs, this)) return;
        await ShowGroupsAsync(); // the new group is last; ShowGroupsAsync selects "(без група)"
        _group.SelectedIndex = _group.ItemCount - 1;
    }

    private async Task SaveAsync()
    {
        if (!_editable || _busy) return;
        var price = ProductsEditing.ReadPrice(_price.Text);
        // ReadPrice signals an unusable entry with a negative value. Such a value is reported, and
        // the user is sent back to the price box without saving.
        if (price < 0)
        {
            await _dialogs.InformAsync(this, "Цената не е во ред.");
            _price.Focus();
            return;
        }
        // If the Tag is not set yet, for example when saving before LoadAsync has finished, the
        // rate list is empty and the group falls back to VatGroup.A.
        var rates = _vat.Tag as List<VatRate> ?? [];
        var group = _vat.SelectedIndex >= 0 && _vat.SelectedIndex < rates.Count
            ? rates[_vat.SelectedIndex].Group
            : (rates.Count > 0 ? rates[0].Group : VatGroup.A);
        var draft = new CatalogDraft(
            Code: _code.Text ?? string.Empty,
            Name: _name.Text ?? string.Empty,
            ShortName: _shortName.Text ?? string.Empty,
            GroupId: _group.SelectedIndex <= 0 ? null : _groups[_group.SelectedIndex - 1].Id,
            Uom: _uom.Text ?? string.Empty,
            Price: Money.FromDecimal(price),
            VatGroup: group,
            VatRate: _vatRules.RateFor(group),
            MadeInMk: _madeInMk.IsChecked == true);

        // No await happens between the guard at the top and this line, so a second Enter or F12
        // that arrives during the catalog save returns immediately.
        _busy = true;
        try
        {
            var saved = await ProductsEditing.SaveAsync(_catalog, _dialogs, this, _entry?.Id, draft);
            // A null result leaves the dialog open, and the finally block still clears _busy so
            // the user can retry.
            if (saved is null) return;
            _dialogs.Toast(this, ProductsEditing.SavedText(draft));
            Close("ok");
        }
        finally
        {
            _busy = false;
        }
    }

    // --- Adornment ---

    private static TextBox Box() => new() { FontSize = 16, Height = 38, VerticalContentAlignment = VerticalAlignment.Center };

    private static ComboBox Combo() => new() { FontSize = 16, Height = 38, HorizontalAlignment = HorizontalAlignment.Stretch };

    private static StackPanel Field(string label, Control control)
    {
        var panel = new StackPanel { Spacing = 1, Margin = new global::Avalonia.Thickness(0, 2, 0, 0) };
        panel.Children.Add(Ui.Text(label, 13, Ui.Muted));
        panel.Children.Add(control);
        return panel;
    }

    private static Grid Pair(Control left, Control right, string columns)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(columns) };
        // The right-hand control is pushed 12 units away from the left one and bottom-aligned, so
        // a button or checkbox lines up with the input under its neighbour's label.
        right.Margin = new global::Avalonia.Thickness(12, 0, 0, 0);
        right.VerticalAlignment = VerticalAlignment.Bottom;
        Grid.SetColumn(right, 1);
        grid.Children.Add(left);
        grid.Children.Add(right);
        return grid;
    }

    // --- Input (Esc is on the host; Enter or F12 saves) ---

    public override bool OnKey(global::Avalonia.Input.Key key, global::Avalonia.Input.KeyModifiers modifiers = global::Avalonia.Input.KeyModifiers.None)
    {
        // Enter and F12 save only in editable mode; all other keys, including Esc, go to the base
        // handler.
        if ((key == global::Avalonia.Input.Key.Enter
             || key == global::Avalonia.Input.Key.F12)
            && _editable)
        {
            // The task is discarded because the key handler must return synchronously. The _busy
            // flag inside SaveAsync blocks repeats.
            _ = SaveAsync();
            return true;
        }
        return base.OnKey(key, modifiers);
    }
}
