/*
 * Builds a two-tab editor for modifier groups and combos over an `IModifierStore` snapshot
 * (`ModifierSetup`) plus the master-data product groups. `LoadAsync` re-reads both stores, refills
 * the group and combo lists and keeps the previous selection where it still exists. Selection
 * changes then redraw the dependent lists from the cached `_setup`. Every edit button delegates to
 * `ModifiersEditing` and reloads everything when that call returns true. The `_loading` flag stops
 * selection events fired during a refill from starting a redraw of their own.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Admin;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Dialogs;

/// <summary>Уредувачот на додатоци и комбинации, во два таба.
/// ГРУПИ
/// Лево е списокот на групи, а десно се опциите на избраната група и групите
/// на продукти и продуктите за кои таа важи.
/// КОМБИНАЦИИ
/// Продукт кој се наплаќа како една ставка; неговите состојки, секоја со
/// својата количина, одат на кујна и во залихата.</summary>
public sealed class ModifiersPage : PageDialog
{
    /// <summary>
    /// Source of the `ModifierSetup` snapshot; it is re-read after every change.
    /// </summary>
    private readonly IModifierStore _store;
    private readonly IMasterDataStore _masterData;
    private readonly ModifiersEditing _editing;
    /// <summary>
    /// True when the caller asked for read-only mode or no `IModifierEditor` is registered; it
    /// hides the edit buttons and disables the group check list.
    /// </summary>
    private readonly bool _readOnly;
    readonly CatalogueList _groups = new(
        new CatalogueColumn("", "*"),
        new CatalogueColumn("", "Auto"))
    {
    };

    readonly CatalogueList _options = new(
        new CatalogueColumn("Опција", "*"),
        new CatalogueColumn("Цена", "90", true),
        new CatalogueColumn("Се продава како", "*"))
    {
    };

    readonly CatalogueCheckList _productGroups = new();

    readonly CatalogueList _products = new(
        new CatalogueColumn("", "*"))
    {
    };

    readonly CatalogueList _combos = new(
        new CatalogueColumn("", "*"))
    {
    };

    readonly CatalogueList _components = new(
        new CatalogueColumn("Содржи (за кујната и залихата)", "*"),
        new CatalogueColumn("Количина", "110", true))
    {
    };

    readonly TextBlock _groupHead = Head("Опции");
    readonly ContentControl _page = new();
    readonly Tap _groupsTab = new Tap("Групи на додатоци", null, TapKind.Neutral, null, 16)
    {
        Height = 50,
        Width = 260,
        Margin = new Thickness(0, 0, 8, 0),
    };

    readonly Tap _combosTab = new Tap("Комбинации (мени)", null, TapKind.Neutral, null, 16)
    {
        Height = 50,
        Width = 260,
    };

    readonly Control _groupsPage;
    readonly Control _combosPage;

    /// <summary>
    /// Cached snapshot that every Show/Fill method reads; it starts empty until the first
    /// `LoadAsync` completes.
    /// </summary>
    ModifierSetup _setup = ModifierSetup.None;
    IReadOnlyList<ProductGroupInfo> _allGroups = [];
    /// <summary>
    /// Set while lists are being refilled and reselected, so their `SelectionChanged` handlers skip
    /// the redraw; the refill code then redraws once itself.
    /// </summary>
    bool _loading;

    public ModifiersPage(IServiceProvider services, ITillDialogs dialogs, bool readOnly)
        : base("Додатоци и комбинации", 1240, 760)
    {
        ArgumentNullException.ThrowIfNull(services);
        _store = services.GetRequiredService<IModifierStore>();
        _masterData = services.GetRequiredService<IMasterDataStore>();
        var editor = services.GetService<IModifierEditor>();
        // No registered `IModifierEditor` forces read-only, even when `readOnly` is false.
        _readOnly = readOnly || editor is null;
        // The product picker is handed over as a callback so that `ModifiersEditing` can open this
        // page's product dialog.
        _editing = new ModifiersEditing(
            editor, _masterData, dialogs, () => PickProductAsync());
        // Both pages are built once; switching tabs only swaps which one is shown, so their lists
        // and selections persist.
        _groupsPage = BuildGroupsPage();
        _combosPage = BuildCombosPage();

        _groupsTab.Click += (_, _) => ShowTab(true);
        _combosTab.Click += (_, _) => ShowTab(false);
        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        tabs.Children.Add(_groupsTab);
        tabs.Children.Add(_combosTab);
        var page = new DockPanel();
        DockPanel.SetDock(tabs, Dock.Top);
        page.Children.Add(tabs);
        page.Children.Add(_page);
        Body = page;

        // In read-only mode the footer explains where modifiers are edited instead: one text when
        // licensed with an ERP backend, another when licensed without it, and a third when
        // unlicensed.
        if (_readOnly)
        {
            SetFooter(new TextBlock
            {
                Text = ModifierAvailability.IsLicensed(services)
                    ? services.GetService<BackendSelection>() is { IsErp: true }
                        ? "Додатоците се уредуваат во надворешниот систем. Касата ги добива сама."
                        : "Додатоците се уредуваат во Stratus (galreRo подесувања → Додатоци). Касата ги добива сама."
                    : "Додатоците не се дел од бесплатната верзија. Потребна е лиценца за galreRo или Stratus.",
                FontSize = 14,
                Foreground = Ui.Brush("#0D47A1"),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 16, 0),
            });
        }

        ShowTab(true);
        // Data loads on each attach to the visual tree, not in the constructor, so re-showing the
        // dialog reloads it.
        AttachedToVisualTree += async (_, _) => await LoadAsync();
    }

    static TextBlock Head(string text) => new()
    {
        Text = text,
        FontSize = 15,
        FontWeight = FontWeight.Bold,
        Foreground = Ui.Ink,
        Margin = new Thickness(0, 0, 0, 6),
        TextTrimming = TextTrimming.CharacterEllipsis,
    };

    /// <summary>
    /// Lays the taps out in equal star columns, each with a 6-pixel left gap except the first. For
    /// example, three taps give three equal columns with left margins 0, 6, 6.
    /// </summary>
    static Grid Buttons(params Tap[] taps)
    {
        var grid = new Grid { Margin = new Thickness(0, 8, 0, 0), Height = 54 };
        for (var i = 0; i < taps.Length; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            taps[i].Margin = new Thickness(i == 0 ? 0 : 6, 0, 0, 0);
            Grid.SetColumn(taps[i], i);
            grid.Children.Add(taps[i]);
        }
        return grid;
    }

    static Tap Button(string text, TapKind kind, Func<Task> action)
    {
        var tap = new Tap(text, null, kind, null, 15);
        tap.Click += async (_, _) => await action();
        return tap;
    }

    /// <summary>
    /// Docks the head on top and the buttons at the bottom, adding the content last so it fills the
    /// rest. The buttons are left out entirely when read-only, and `null` means the section has no
    /// buttons.
    /// </summary>
    DockPanel Section(TextBlock head, Control content, Grid? buttons)
    {
        var panel = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        panel.Children.Add(head);
        if (buttons is not null && !_readOnly)
        {
            DockPanel.SetDock(buttons, Dock.Bottom);
            panel.Children.Add(buttons);
        }
        panel.Children.Add(content);
        return panel;
    }

    internal void ShowCombosForShot() => ShowTab(false);

    /// <summary>
    /// Marks the active tab as Primary and the other as Neutral, then swaps the hosted page.
    /// </summary>
    void ShowTab(bool groups)
    {
        _groupsTab.Kind = groups ? TapKind.Primary : TapKind.Neutral;
        _combosTab.Kind = groups ? TapKind.Neutral : TapKind.Primary;
        _page.Content = groups ? _groupsPage : _combosPage;
    }

    // ----- Групи --------------------------------------------------------

    Control BuildGroupsPage()
    {
        // `_ = ShowGroupAsync()` starts the redraw without awaiting it, so the event handler stays
        // synchronous.
        _groups.SelectionChanged += () => { if (!_loading) _ = ShowGroupAsync(); };
        var left = Section(Head("Групи"), _groups, Buttons(
            Button("+ Нова", TapKind.Primary, AddGroupAsync),
            Button("Уреди", TapKind.Neutral, EditGroupAsync),
            Button("Избриши", TapKind.Danger, RemoveGroupAsync)));
        left.Width = 360;
        left.Margin = new Thickness(0, 0, 14, 0);

        var right = Section(_groupHead, _options, Buttons(
            Button("+ Нова опција", TapKind.Primary, AddOptionAsync),
            Button("Уреди", TapKind.Neutral, EditOptionAsync),
            Button("Избриши", TapKind.Danger, RemoveOptionAsync)));
        // Each toggle writes one product-group target immediately. The tag is unboxed as `long`
        // because the check items are tagged with the product group's `Id` in `ShowGroupAsync`.
        _productGroups.Toggled += (tag, on) => _ = TargetGroupAsync((long)tag, on);
        var targetGroups = Section(Head("Важи за групи"), _productGroups, null);
        targetGroups.Width = 300;
        targetGroups.Margin = new Thickness(0, 0, 14, 0);

        var targetProducts = Section(Head("Важи и за продукти"), _products,
            Buttons(
                Button("+ Продукт", TapKind.Neutral, AddTargetProductAsync),
                Button("Тргни", TapKind.Neutral, RemoveTargetProductAsync)));

        var rightSide = new DockPanel();
        DockPanel.SetDock(targetGroups, Dock.Left);
        rightSide.Children.Add(targetGroups);
        rightSide.Children.Add(targetProducts);

        // Rows "*,12,*" split the right side into equal halves with a 12-pixel gap: options above,
        // and the groups and products they apply to below.
        var split = new Grid { RowDefinitions = new RowDefinitions("*,12,*") };
        split.Children.Add(right);
        Grid.SetRow(rightSide, 2);
        split.Children.Add(rightSide);

        var page = new DockPanel();
        DockPanel.SetDock(left, Dock.Left);
        page.Children.Add(left);
        page.Children.Add(split);
        return page;
    }

    public async Task LoadAsync()
    {
        // Both selections are captured before the reload so they can be restored afterwards.
        var chosenGroup = (_groups.SelectedTag as ModifierGroup)?.Id;
        var chosenCombo = ChosenCombo();
        _setup = await _store.GetAsync();
        // Product groups are sorted by `SortOrder`, then `Name`, for the check list.
        _allGroups = (await _masterData.GetGroupsAsync()).OrderBy(g => g.SortOrder).ThenBy(g => g.Name).ToList();

        _loading = true;
        _groups.SetRows(_setup.Groups.Select(g => new CatalogueRow(g,
            [g.Name, ModifiersEditing.KindText(g)], null,
            new Dictionary<int, IBrush?> { [1] = Ui.Muted }, null)));
        // Keeps the previously chosen group if it still exists, otherwise falls back to the first
        // group; with no groups, the selection is null and the right side shows empty lists.
        var keep = _setup.Groups.Any(g => g.Id == chosenGroup) ? chosenGroup : _setup.Groups.FirstOrDefault()?.Id;
        _groups.SelectWhere(t => t is ModifierGroup g && g.Id == keep);
        _loading = false;
        // Redraws explicitly, because the selection events during the refill were suppressed by
        // `_loading`.
        await ShowGroupAsync();
        await FillCombosAsync(chosenCombo);
    }

    ModifierGroup? Chosen() => _groups.SelectedTag as ModifierGroup;

    /// <summary>
    /// Redraws the three dependent lists from the cached `_setup` for the chosen group; with no
    /// group, all three are empty and the check list is disabled.
    /// </summary>
    async Task ShowGroupAsync()
    {
        var group = Chosen();
        _groupHead.Text = group is null ? "Опции" : $"Опции на „{group.Name}“";

        var rows = new List<CatalogueRow>();
        // Options are awaited one by one because each "sold as" text comes from an async lookup.
        foreach (var option in group?.Options ?? [])
        {
            rows.Add(new CatalogueRow(option,
            [
                option.Name,
                ModifiersEditing.PriceText(group, option),
                await _editing.SoldAsTextAsync(option),
            ]));
        }
        _options.SetRows(rows);

        // Each product group becomes a check item tagged by its Id. It is checked when `_setup`
        // holds a target of kind "g" for the chosen group with that Id as `ObjectId`.
        _productGroups.SetItems(_allGroups.Select(pg =>
            ((object?)pg.Id, pg.Name, group is not null &&
            _setup.Targets.Any(t => t.GroupId == group.Id && t.Kind == "g" && t.ObjectId == pg.Id))));
        _productGroups.IsEnabled = !_readOnly && group is not null;

        var rowProducts = new List<CatalogueRow>();
        if (group is not null)
        {
            // Targets of kind "p" are single products; each row is tagged with the product Id that
            // removal reads back.
            foreach (var target in _setup.Targets.Where(t => t.GroupId == group.Id && t.Kind == "p"))
            {
                rowProducts.Add(new CatalogueRow(target.ObjectId,
                    [await _editing.ProductNameAsync(target.ObjectId)]));
            }
        }
        _products.SetRows(rowProducts);
    }

    /// <summary>
    /// After writing the target, only the cached `_setup` is refreshed, with no list rebuild. This
    /// keeps later redraws in step with the toggled check box.
    /// </summary>
    async Task TargetGroupAsync(long productGroupId, bool on)
    {
        if (_readOnly || Chosen() is not { } group) return;
        await _editing.SetGroupTargetAsync(group, productGroupId, on);
        _setup = await _store.GetAsync();
    }

    // Логиката се бара во ModifiersEditing.

    async Task<ProductInfo?> PickProductAsync() =>
        await DialogLayer.Current.ShowAsync<ProductInfo>(new ProductListDialog(_masterData, string.Empty));

    async Task AddTargetProductAsync()
    {
        if (await _editing.AddTargetProductAsync(this, Chosen()))
            await LoadAsync();
    }

    async Task RemoveTargetProductAsync()
    {
        if (await _editing.RemoveTargetProductAsync(Chosen(), _products.SelectedTag as long?))
            await LoadAsync();
    }

    /// <summary>
    /// After the reload, the last row of the group list is selected.
    /// </summary>
    async Task AddGroupAsync()
    {
        if (!await _editing.AddGroupAsync(this)) return;
        await LoadAsync();
        _groups.Select(_groups.Count - 1);
    }

    async Task EditGroupAsync()
    {
        if (await _editing.EditGroupAsync(this, Chosen()))
            await LoadAsync();
    }

    async Task RemoveGroupAsync()
    {
        if (await _editing.RemoveGroupAsync(this, Chosen())) await LoadAsync();
    }

    async Task AddOptionAsync()
    {
        if (await _editing.AddOptionAsync(this, Chosen()))
            await LoadAsync();
    }

    async Task EditOptionAsync()
    {
        if (await _editing.EditOptionAsync(this, Chosen(), _options.SelectedTag as ModifierOption))
            await LoadAsync();
    }

    async Task RemoveOptionAsync()
    {
        if (await _editing.RemoveOptionAsync(_options.SelectedTag as ModifierOption))
            await LoadAsync();
    }

    // ----- Комбинации --------------------------------------------------

    Control BuildCombosPage()
    {
        _combos.SelectionChanged += () => { if (!_loading) _ = ShowComboAsync(); };
        var left = Section(Head("Продукт за наплата"), _combos, Buttons(
            Button("+ Нова комбинација", TapKind.Primary, AddComboAsync),
            Button("Избриши", TapKind.Danger, RemoveComboAsync)));
        left.Width = 380;
        left.Margin = new Thickness(0, 0, 14, 0);

        var note = new TextBlock
        {
            Text = "На сметката и на фискалниот апарат комбинацијата е една ставка со својата цена и ДДВ група; на слипот за кујна одат нејзините состојки, секоја во својата станица.",
            FontSize = 14,
            Foreground = Ui.Muted,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
        };
        var right = new DockPanel();
        DockPanel.SetDock(note, Dock.Bottom);
        right.Children.Add(note);
        right.Children.Add(_components);

        var page = new DockPanel();
        DockPanel.SetDock(left, Dock.Left);
        page.Children.Add(left);
        page.Children.Add(Section(Head("Состојки"), right, Buttons(
            Button("+ Состојка", TapKind.Neutral, AddComponentAsync),
            Button("Тргни", TapKind.Neutral, RemoveComponentAsync))));
        return page;
    }

    long? ChosenCombo() => _combos.SelectedTag as long?;

    /// <summary>
    /// A combo appears once for each distinct `ProductId` in `_setup.Combos`. The previous combo
    /// stays selected if it is still listed, otherwise the first row is chosen, or nothing when
    /// there are no rows.
    /// </summary>
    async Task FillCombosAsync(long? keep)
    {
        var rows = new List<CatalogueRow>();
        foreach (var productId in _setup.Combos.Select(c => c.ProductId).Distinct())
        {
            rows.Add(new CatalogueRow(productId,
                [await _editing.ProductNameAsync(productId)]));
        }
        _loading = true;
        _combos.SetRows(rows);
        // `first` is null when there are no combos, and then no row matches the selection
        // predicate.
        var first = rows.FirstOrDefault()?.Tag as long?;
        _combos.SelectWhere(t => t is long id && id == (rows.Any(r => (long)r.Tag! == keep) ? keep : first));
        _loading = false;
        // Awaited directly, because `_loading` suppressed the selection event raised by
        // `SelectWhere`.
        await ShowComboAsync();
    }

    /// <summary>
    /// Lists the components of the chosen combo from the cached `_setup`; each row is tagged with
    /// its `ComboItem` for removal.
    /// </summary>
    async Task ShowComboAsync()
    {
        var rows = new List<CatalogueRow>();
        if (ChosenCombo() is var productId && productId is not null)
        {
            foreach (var item in _setup.ComboOf(productId.Value))
            {
                rows.Add(new CatalogueRow(item,
                    [await _editing.ProductNameAsync(item.ComponentProductId),
                     item.Quantity.Value.ToString("0.###")]));
            }
        }
        _components.SetRows(rows);
    }

    async Task AddComboAsync()
    {
        // A null result from `AddComboAsync` means nothing was added, and the page stays
        // unchanged.
        if (await _editing.AddComboAsync(this, _setup) is not { } productId)
            return;
        if (_setup.ComboOf(productId).Count == 0)
        {
            // Новиот продукт сè уште нема состојки - допрва за него се додаваат.
            await LoadAsync();
        }
        // The new combo product is then selected by its Id.
        _combos.SelectWhere(t => t is long id && id == productId);
    }

    async Task AddComponentAsync()
    {
        // The Id is read before the reload, which rebuilds the combo list, so the same combo can
        // be reselected afterwards.
        var productId = ChosenCombo();
        if (await _editing.AddComponentAsync(this, _setup, productId))
        {
            await LoadAsync();
            _combos.SelectWhere(t => t is long id && id == productId);
        }
    }

    async Task RemoveComponentAsync()
    {
        // `ChosenCombo()` and the selected component may each be null; `RemoveComponentAsync`
        // receives them as they are, and a reload follows only when it returns true.
        if (await _editing.RemoveComponentAsync(_setup, ChosenCombo(),
            _components.SelectedTag as ComboItem))
        {
            await LoadAsync();
        }
    }

    async Task RemoveComboAsync()
    {
        if (await _editing.RemoveComboAsync(this, ChosenCombo())) await LoadAsync();
    }
}
