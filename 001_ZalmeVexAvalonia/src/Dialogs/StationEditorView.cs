/*
 * Builds an editor, shown inside the dialog, for kitchen stations. The left column lists the
 * stations, with buttons to add, rename, make default and delete. The scrolling right column maps
 * each product group to a station and lists per-product exceptions. LoadAsync is the single
 * refresh path: it re-reads the whole setup from the store, rebuilds the list while keeping the
 * selected station by Id, then rebuilds the group and exception rows. Each combo box saves its
 * choice through the editor as soon as it changes, while station actions call ChangedAsync
 * afterwards to reload and raise StationsChanged. Read-only mode, also forced when no editor is
 * given, swaps the buttons for a note and disables every combo.
 */
namespace ZalmeVex.Avalonia.Dialogs;

using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Controls.Primitives;
using global::Avalonia.Layout;
using global::Avalonia.Media;
using global::Avalonia.Threading;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;

/// <summary>
/// Уредник на станиците — се прикажува во дијалогот, не се отвора нов прозорец.
/// Станица = изводна печка-+екран; група и продукт се одведуваат на станица со комбо (избирањето веднаш зачува).
/// </summary>
internal sealed class StationEditorView : DockPanel
{
    readonly IStationStore mStore;
    readonly IStationEditor mEditor;
    readonly IMasterDataStore mMasterData;
    readonly bool mReadOnly;
    readonly ZalmeVex.Till.StationPrinterSetup mShared;
    readonly ZalmeVex.Till.ITillDialogs mDialogs;

    /// <summary>Се крева откако списокот на станици ќе се промени.</summary>
    public event Action? StationsChanged;

    readonly PickList mList = new(300);
    readonly StackPanel mGroups = new();
    readonly StackPanel mProducts = new();
    /// <summary>
    /// Starts as StationSetup.None so that the first LoadAsync can read Stations to find the
    /// previous selection before anything has been loaded.
    /// </summary>
    StationSetup mSetup = StationSetup.None;

    public StationEditorView(IStationStore store, IStationEditor editor, IMasterDataStore masterData, bool readOnly, ZalmeVex.Till.StationPrinterSetup shared, ZalmeVex.Till.ITillDialogs dialogs)
    {
        mStore = store;
        mEditor = editor;
        mMasterData = masterData;
        mReadOnly = readOnly || editor is null;
        mShared = shared;
        mDialogs = dialogs;

        // NaN lets the list take the height its dock space gives it instead of a fixed height.
        mList.Height = double.NaN;

        // Станиците во левата колона, широка 300, со копчињата под листата.
        Children.Add(Docked(new DockPanel
        {
            Width = 300,
            Margin = new Thickness(0, 0, 14, 0),
            Children =
            {
                Docked(DevicesUi.Heading("Станици"), Dock.Top),
                mReadOnly
                    ? Docked(new Border { Background = Ui.Brush("#E3F2FD"), Padding = new Thickness(8),
                                        Margin = new Thickness(0, 8, 0, 0),
                                        Child = new TextBlock { Text = "Станиците се уредуваат во Stratus (galreRo подесувања → Станици). Касата ги добива сама.",
                                                                FontSize = 14, Foreground = Ui.Brush("#0D47A1"),
                                                                TextWrapping = TextWrapping.Wrap } }, Dock.Bottom)
                    : Docked(new UniformGrid { Columns = 2, Rows = 2, Margin = new Thickness(0, 8, 0, 0),
                                             Children =
                               {
                                   Button("+ Нова", TapKind.Primary, AddAsync),
                                   Button("Преименувај", TapKind.Back, RenameAsync),
                                   Button("Основна", TapKind.Back, MakeDefaultAsync),
                                   Button("Избриши", TapKind.Danger, RemoveAsync)
                               }  }, Dock.Bottom),
                mList
            }
        }, Dock.Left));

        // The exceptions header is its own DockPanel: the add button is docked right first, so the
        // heading, added last, fills the remaining width.
        DockPanel exceptions = new() { Margin = new Thickness(0, 10, 0, 4) };
        if (!mReadOnly)
        {
            Tap add = new("+ Исклучок", null, TapKind.Back, null!, 15) { Width = 150, Height = 44 };
            add.Click += async (_, _) => await AddExceptionAsync();
            exceptions.Children.Add(Docked(add, Dock.Right));
        }
        exceptions.Children.Add(DevicesUi.Heading("Исклучоци — продукт оди на друга станица"));

        // Групите и исклучоците во десната колона, со лизгање.
        Children.Add(new ScrollViewer
        {
            Content = new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    DevicesUi.Heading("Групи → станица"),
                    mGroups,
                    exceptions,
                    mProducts
                }
            }
        });
    }

    /// <summary>
    /// Sets the attached Dock value and returns the same control so it can be used inline inside
    /// collection initializers.
    /// </summary>
    static Control Docked(Control control, Dock dock)
    {
        DockPanel.SetDock(control, dock);
        return control;
    }

    static Tap Button(string text, TapKind kind, Func<Task> action)
    {
        Tap tap = new(text, null, kind, null!, 15) { Height = 50, Margin = new Thickness(0, 0, 6, 6) };
        tap.Click += async (_, _) => await action();
        return tap;
    }

    /// <summary>The station’s colour as a brush, or null to use the theme’s muted colour (no colour chosen).</summary>
    public static IBrush? Colour(string? hex)
        => !string.IsNullOrWhiteSpace(hex) && hex.Length == 7 && hex[0] == '#' && Color.TryParse(hex, out Color c)
            ? new SolidColorBrush(c) : null;

    public async Task LoadAsync()
    {
        // The selected index refers to the old station list, so the selected station's Id is
        // captured before mSetup is replaced; the bounds check covers an index past the end of
        // that list.
        long? selected = mList.SelectedIndex >= 0 && mList.SelectedIndex < mSetup.Stations.Count ? mSetup.Stations[mList.SelectedIndex].Id : null;
        mSetup = await mStore.GetAsync();

        // Colour accepts only the seven-character '#RRGGBB' form, so a missing or differently
        // shaped colour falls back to the muted dot.
        mList.SetItems(mSetup.Stations.Select(s => DevicesUi.Row(10, new Border
        {
            Width = 14, Height = 14, CornerRadius = new CornerRadius(7),
            Background = Colour(s.Color) ?? Ui.Muted, VerticalAlignment = VerticalAlignment.Center
        },
        new TextBlock { Text = s.Name + (s.IsDefault ? "   (основна)" : string.Empty), FontSize = 17, VerticalAlignment = VerticalAlignment.Center }))
        );

        // Restores the selection by Id, not by index: if station Id 7 was at index 2 and the
        // station at index 0 was deleted, Id 7 is now at index 1 and index 1 is selected. With no
        // previous selection, null never equals an Id, so keep is -1 and the list is left as
        // SetItems set it.
        int keep = mSetup.Stations.ToList().FindIndex(s=> s.Id == selected);
        if (keep >= 0) mList.SelectedIndex = keep;

        // Both fillers build their combo items from the freshly loaded mSetup, so they must run
        // after it is replaced.
        await FillGroupsAsync();
        await FillProductsAsync();
    }

    async Task FillGroupsAsync()
    {
        mGroups.Children.Clear();
        // With no stations there is nothing to route to, so a hint replaces all group rows.
        if (mSetup.IsEmpty)
        {
            mGroups.Children.Add(Note(mReadOnly ? "Нема станици." : "Прво додадете станица со „+ Нова“."));
            return;
        }
        // The first combo item stands for the default station and maps to null, so choosing it
        // calls RouteGroupAsync with null. If no default exists, its label shows empty
        // parentheses.
        foreach (ProductGroupInfo group in await mMasterData.GetGroupsAsync())
        {
            long groupId = group.Id;
            mGroups.Children.Add(Line(group.Name,
                StationBox(mSetup.GroupRoutes.TryGetValue(groupId, out long route)
                    ? route : null, $"основната ({mSetup.Default?.Name})", async station => await mEditor.RouteGroupAsync(groupId, station)), null));
        }
    }

    async Task FillProductsAsync()
    {
        mProducts.Children.Clear();
        // The note is added, and the loop below then finds no routes to show.
        if (mSetup.ProductRoutes.Count == 0)
            mProducts.Children.Add(Note("Нема исклучоци — секој продукт оди со својата група."));
        foreach ((long productId, long stationId) in mSetup.ProductRoutes)
        {
            // Products are looked up one at a time. A product that is no longer found is shown as
            // '#' plus its Id, so its exception can still be removed.
            ProductInfo? product = await mMasterData.GetProductAsync(productId);
            Tap? remove = null;
            if (!mReadOnly)
            {
                remove = new Tap("✕", null, TapKind.Danger, null!, 16) { Width = 50, Height = 40 };
                // Removing an exception passes null for the product and reloads the view;
                // StationsChanged is not raised for routing changes.
                remove.Click += async (_, _) => { await mEditor.RouteProductAsync(productId, null); await LoadAsync(); };
            }
            mProducts.Children.Add(Line(product?.Name ?? $"#{productId}",
                StationBox(stationId, null, async station => await mEditor.RouteProductAsync(productId, station)), remove));
        }
    }

    static TextBlock Note(string text) => new() { Text = text, FontSize = 15, Foreground = Ui.Muted, Margin = new Thickness(0, 4) };

    static Grid Line(string name, ComboBox box, Control? extra)
    {
        // Three columns: the name takes the remaining width, the combo 260 and the optional extra
        // control 60. The label is trimmed with an ellipsis rather than pushing the combo.
        Grid grid = new() { ColumnDefinitions = new ColumnDefinitions("*,260,60"), Height = 50 };
        TextBlock label = Ui.Text(name, 16);
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        grid.Children.Add(label);
        Grid.SetColumn(box, 1);
        grid.Children.Add(box);
        if (extra is not null)
        {
            extra.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(extra, 2);
            grid.Children.Add(extra);
        }
        return grid;
    }

    /// <summary>Комбо со станиците (и со ставката „none“, ако е дадена); секој избор веднаш се зачувува.</summary>
    ComboBox StationBox(long? current, string? none, Func<long?, Task> save)
    {
        // The combo shows only names; a selected index maps back into this list to get the Id, so
        // both must keep the same order.
        List<(string Name, long? Id)> items = new();
        if (none is not null)
            items.Add((none, null));
        items.AddRange(mSetup.Stations.Select(s => (s.Name, Id: (long?)s.Id)));
        ComboBox box = new()
        {
            ItemsSource = items.Select(i => i.Name).ToList(),
            Height = 44, FontSize = 16, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Center,
            IsEnabled = !mReadOnly
        };
        // An Id that is not in the list gives -1. Example: a group routed to deleted station 9
        // falls to index 0, the default item. This fallback is only visual; nothing is saved until
        // the user picks.
        box.SelectedIndex = current is { } id ? items.FindIndex(i => i.Id == id) : -1;
        box.SelectedIndex = box.SelectedIndex >= 0 ? box.SelectedIndex
            : items.Count > 0 ? 0 : -1;
        // The handler is attached after the initial SelectedIndex is set, so filling the combo
        // does not trigger a save.
        box.SelectionChanged += async (_, _) =>
        {
            if (box.SelectedIndex >= 0)
                await save(items[box.SelectedIndex].Id);
        };
        return box;
    }

    /// <summary>
    /// Keeps asking until a valid name is entered or the user cancels. An empty or whitespace-only
    /// entry counts as cancel. On a rejected name the message is shown and the dialog reopens with
    /// the typed text.
    /// </summary>
    async Task<string?> AskNameAsync(string caption, string? value)
    {
        while (true)
        {
            string? name = await mDialogs.TextAsync(this, "Станица", caption, value, 60, false);
            if (name is null || name.Trim().Length == 0) return null;
            string? problem = ZalmeVex.Till.StationPrinterSetup.NameProblem(mSetup, name, value);
            // Only the trimmed name is returned, so surrounding spaces never reach the editor.
            if (problem is null) return name.Trim();
            await mDialogs.InformAsync(this, problem);
            value = name;
        }
    }

    async Task<KitchenStation?> ChosenAsync()
    {
        // The selection is checked against the current station list before it is used.
        if (mList.SelectedIndex >= 0 && mList.SelectedIndex < mSetup.Stations.Count) return mSetup.Stations[mList.SelectedIndex];
        await mDialogs.InformAsync(this, "Прво допрете станица.");
        return null;
    }

    async Task ChangedAsync()
    {
        // Reloads first so that listeners of StationsChanged are called after this view already
        // shows the new state.
        await LoadAsync();
        StationsChanged?.Invoke();
    }

    // --- станици

    async Task AddAsync()
    {
        string? name = await AskNameAsync("Име на новата станица (на пр. Кујна, Шанк, Салати)", string.Empty);
        if (name is not null)
        {
            await mEditor.AddAsync(name, null);
            await ChangedAsync();
        }
    }

    async Task RenameAsync()
    {
        string? name = null;
        KitchenStation? station = await ChosenAsync();
        if (station is not null)
            name = await AskNameAsync("Ново име на станицата", station.Name);
        if (station is not null && name is not null)
        {
            await mEditor.RenameAsync(station.Id, name);
            await ChangedAsync();
        }
    }

    async Task MakeDefaultAsync()
    {
        KitchenStation? station = await ChosenAsync();
        if (station is not null)
        {
            await mEditor.SetDefaultAsync(station.Id);
            await ChangedAsync();
        }
    }

    async Task RemoveAsync()
    {
        KitchenStation? station = await ChosenAsync();
        // Deletion, including any confirmation, is handled by the shared printer setup. The view
        // reloads only when it reports that a station was removed.
        if (station is not null && await mShared.RemoveAsync(this, mEditor, station))
            await ChangedAsync();
    }

    async Task AddExceptionAsync()
    {
        // This guard is needed because the new exception falls back to Stations[0] below, which
        // would fail on an empty list.
        if (mSetup.IsEmpty)
        {
            await mDialogs.InformAsync(this, "Прво додадете станица со „+ Нова“.");
            return;
        }

        // Opens the product picker as a modal layer; a null result means it was cancelled.
        ProductInfo? product = await DialogLayer.Current.ShowAsync<ProductInfo>(new ProductListDialog(mMasterData, string.Empty));
        if (product is null) return;

        // A new exception starts on the default station, or the first station if none is default.
        // The user then moves it with the combo in its row.
        await mEditor.RouteProductAsync(product.Id, (mSetup.Default ?? mSetup.Stations[0]).Id);
        await LoadAsync();
    }
}
