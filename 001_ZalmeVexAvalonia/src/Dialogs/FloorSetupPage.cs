/*
 * Builds a settings page for waiter permissions and the floor: four switches, a hall picker with
 * add, rename and delete buttons, and a list of the hall's tables with add, rename, type and
 * delete actions. On attach, LoadAsync reads the switches and halls while the _loading flag is
 * raised, so setting the controls from code neither saves anything nor loads tables twice, and
 * then loads the tables once. Each edit goes through FloorSetup, then reloads the affected list
 * and reselects the edited item by Id. Table types and their pictures take part only when an
 * IFloorPlanStore is registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Admin;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;
using Ui = ZalmeVex.Avalonia.Controls.Ui;
using ZalmeVex.Data;

namespace ZalmeVex.Avalonia.Dialogs;

/// <summary>Подесување келнери и сала: вклучувања, сали, тип на маса, маси.</summary>
public sealed class FloorSetupPage : PageDialog
{
    private readonly IServiceProvider _services;
    private readonly ITillDialogs _dialogs;
    private readonly IMasterDataStore _masterData;
    private readonly IDocumentStore _documents;
    /// <summary>
    /// Optional service: when it is null, every type step is skipped and the "Тип…" button is
    /// hidden.
    /// </summary>
    private readonly IFloorPlanStore? _plan;
    private readonly FloorSetup _setup;
    /// <summary>
    /// Picture cache shared by type loading, the type picker and ApplyTypeAsync; it is disposed
    /// when the page leaves the visual tree.
    /// </summary>
    private readonly FloorSetupPictures _pictures;

    private readonly CheckBox _usersCanCreate = Switch("Корисниците можат да креираат маси");
    private readonly CheckBox _seeOtherTables = Switch("Келнерите можат да гледаат сметки на други келнери");
    private readonly CheckBox _seeOtherAmounts = Switch("На масите на другите се прикажува и сумата");
    private readonly CheckBox _planView = Switch("Масите се прикажуваат како план на салата");
    private readonly ComboBox _sectionBox = new() { Width = 320, Height = 46, FontSize = 17, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly CatalogueList _list = CatalogueList.Of("2*,*,*,1.4*", FloorSetupRows.Columns);

    /// <summary>
    /// Kept in the same order as the combo items, so a combo index maps straight to an entry here;
    /// SelectedSection and the rename and delete actions rely on this.
    /// </summary>
    private IReadOnlyList<SectionInfo> _sections = Array.Empty<SectionInfo>();
    private IReadOnlyList<TableInfo> _tables = Array.Empty<TableInfo>();
    private IReadOnlyList<TableType> _types = Array.Empty<TableType>();
    /// <summary>
    /// Raised while LoadAsync sets controls from code, so the save handlers and the selection
    /// handler ignore the change events this causes.
    /// </summary>
    private bool _loading;

    public FloorSetupPage(IServiceProvider services, UserInfo user) : base("Маси", 1000, 720)
    {
        _services = services;
        _dialogs = services.GetRequiredService<ITillDialogs>();
        _masterData = services.GetRequiredService<IMasterDataStore>();
        _documents = services.GetRequiredService<IDocumentStore>();
        _plan = services.GetService<IFloorPlanStore>();
        _setup = FloorSetup.For(services, user);
        _pictures = new FloorSetupPictures(AppPaths.FloorFolder);

        var users = new StackPanel { Spacing = 2 };
        users.Children.Add(_usersCanCreate);
        users.Children.Add(_seeOtherTables);
        users.Children.Add(_seeOtherAmounts);
        users.Children.Add(_planView);
        // Only the three permission switches share one save; the plan-view switch is saved on its
        // own below.
        foreach (var box in new[] { _usersCanCreate, _seeOtherTables, _seeOtherAmounts })
        {
            box.IsCheckedChanged += (_, _) => SaveSwitchesAsync();
        }

        _planView.IsCheckedChanged += (_, _) => SaveFloorViewAsync();

        var sectionRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 10, 0, 10) };
        sectionRow.Children.Add(new TextBlock { Text = "Сала", FontSize = 17, Width = 110, VerticalAlignment = VerticalAlignment.Center, Foreground = Ui.Ink });
        sectionRow.Children.Add(_sectionBox);
        sectionRow.Children.Add(Small("+", AddSectionAsync));
        sectionRow.Children.Add(Small("✎", RenameSectionAsync));
        sectionRow.Children.Add(Small("✕", DeleteSectionAsync, TapKind.Cancel));
        users.Children.Add(sectionRow);
        _sectionBox.SelectionChanged += (_, _) =>
        {
            // During LoadAsync the selection change is ignored, because LoadAsync loads the tables
            // itself once its flag is cleared.
            if (!_loading)
            {
                LoadTablesAsync();
            }
        };
        // Activating a row opens the type picker, which returns at once when there is no
        // floor-plan store.
        _list.Activated += () => ChangeTypeAsync();

        Body = new DockPanel
        {
            Children =
            {
                users,
                _list
            }
        };
        // Docks the settings panel to the top, so the list, as the last child, fills the remaining
        // space.
        DockPanel.SetDock(((DockPanel)Body).Children[0], Dock.Top);
        AddButton("Додади", AddAsync, TapKind.Primary);
        AddButton("Преименувај", RenameAsync, TapKind.Action);
        AddButton("Тип…", ChangeTypeAsync, TapKind.Action).IsVisible = _plan != null;
        AddButton("Избриши", DeleteAsync, TapKind.Cancel);
        // With no hall selected, the QR sticker button does nothing.
        AddButton("QR за повик", () => SelectedSection == Guid.Empty ? Task.CompletedTask : _setup.PrintCallStickersAsync(services, _dialogs, this, SelectedSection), TapKind.Action);

        // Post defers the load until attachment has finished, and a reload runs on every attach.
        AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(() => LoadAsync());
        DetachedFromVisualTree += (_, _) => _pictures.Dispose();
    }

    /// <summary>Сала избрана во спуѓачкиот список.</summary>
    private Guid SelectedSection
    {
        get
        {
            var i = _sectionBox.SelectedIndex;
            // An index of -1 (nothing selected) or one past the list gives Guid.Empty, which every
            // hall action treats as "no hall".
            return i >= 0 && i < _sections.Count ? _sections[i].Id : Guid.Empty;
        }
    }

    private static CheckBox Switch(string text) => new()
    {
        MinHeight = 46,
        Content = new TextBlock
        {
            Text = text,
            FontSize = 17,
            Foreground = Ui.Ink,
            VerticalAlignment = VerticalAlignment.Center
        }
    };

    private static Tap Small(string text, Func<Task> action, TapKind kind = TapKind.Action)
    {
        var t = new Tap(text, null, kind, null, 20) { Width = 60, Height = 46 };
        t.Click += async (_, _) => await action();
        return t;
    }

    /// <summary>Маса селектирана за менување или бришење; null — нема.</summary>
    private TableInfo? SelectedTable
    {
        get
        {
            // Rows are tagged with the table Id in LoadTablesAsync, so the tag resolves back to
            // its TableInfo; a tag absent from _tables gives null.
            if (_list.SelectedTag is not Guid id)
            {
                return null;
            }

            return _tables.FirstOrDefault(t => t.Id == id);
        }
    }

    private async Task LoadAsync()
    {
        _loading = true;
        try
        {
            var switches = await _setup.ReadSwitchesAsync();
            _usersCanCreate.IsChecked = switches.UsersCanCreateTables;
            _seeOtherTables.IsChecked = switches.WaitersSeeOtherTables;
            _seeOtherAmounts.IsChecked = switches.WaitersSeeOtherAmounts;
            _planView.IsChecked = switches.PlanView;
            // The current hall is captured before the list is replaced, so it stays selected after
            // the reload; if its Id is gone, FindIndex returns -1 and Math.Max picks the first
            // hall.
            var selected = SelectedSection;
            _sections = await _masterData.GetSectionsAsync();
            _sectionBox.ItemsSource = _sections.Select(s => s.Name).ToList();
            var index = _sections.ToList().FindIndex(s => s.Id == selected);
            // Example: with three halls and the old Id not found, the index goes from -1 to 0;
            // with no halls, the index is -1 and nothing is selected.
            _sectionBox.SelectedIndex = _sections.Count == 0 ? -1 : Math.Max(0, index);
        }
        finally
        {
            // The flag is cleared even if a read throws, so later user changes are still saved.
            _loading = false;
        }

        await LoadTablesAsync();
    }

    private async Task LoadTablesAsync()
    {
        var section = SelectedSection;
        // With no hall selected, the list and _tables are both emptied so that SelectedTable
        // returns null.
        if (section == Guid.Empty)
        {
            _tables = Array.Empty<TableInfo>();
            _list.SetRows(Array.Empty<CatalogueRow>());
            return;
        }

        // Without a floor-plan store this map stays empty and the rows get no type names.
        var typeNames = new System.Collections.Generic.Dictionary<Guid, string>();
        if (_plan != null)
        {
            // Types are re-read on every table load and kept in _types for the type picker.
            _types = await _setup.TypesAsync(_pictures);
            typeNames = await _setup.TypeNamesAsync(section, _types);
        }

        var rows = await FloorSetupRows.ForAsync(_masterData, _documents, section, typeNames);
        // _tables is rebuilt from the same rows the list shows, which keeps SelectedTable in step
        // with the visible selection.
        _tables = new System.Collections.Generic.List<TableInfo>(rows.Select(r => r.Table));
        _list.SetRows(rows.Select(r => new CatalogueRow(r.Table.Id, r.Cells)));
    }

    private void Pick(Guid tableId) => _list.SelectTag(tableId);

    private async Task SaveSwitchesAsync()
    {
        if (_loading)
        {
            return;
        }

        await _setup.SaveSwitchesAsync(
            _usersCanCreate.IsChecked == true, _seeOtherTables.IsChecked == true, _seeOtherAmounts.IsChecked == true);
    }

    private async Task SaveFloorViewAsync()
    {
        if (_loading)
        {
            return;
        }

        await _setup.SaveFloorViewAsync(_planView.IsChecked == true);
    }

    private async Task AddSectionAsync()
    {
        var existing = await _masterData.GetSectionsAsync();
        // Existing halls are read fresh from the store for the name check; a null answer means the
        // dialog was cancelled.
        var name = await FloorSetupAsk.TextAsync("Нова сала", "Име на салата (на пр. „Тераса Југ“)", "", n => Task.FromResult(FloorSetup.SectionNameProblem(existing, n)));

        if (name == null)
        {
            return;
        }

        var section = await _setup.CreateSectionAsync(name);
        // LoadAsync keeps the previous hall, so SelectSection then moves to the new one, and that
        // selection change loads its tables because _loading is already false.
        await LoadAsync();
        SelectSection(section.Id);
    }

    private async Task RenameSectionAsync()
    {
        var section = SelectedSection;
        if (section == Guid.Empty)
        {
            return;
        }

        // A non-empty SelectedSection guarantees that the combo index is within _sections.
        var current = _sections[_sectionBox.SelectedIndex];
        var name = await FloorSetupAsk.TextAsync("Преименувај сала", $"Ново име за „{current.Name}“", current.Name);

        if (name == null)
        {
            return;
        }

        await _setup.RenameSectionAsync(current, name);
        await LoadAsync();
        SelectSection(section);
    }

    private async Task DeleteSectionAsync()
    {
        if (SelectedSection == Guid.Empty)
        {
            return;
        }

        // Reload only when the delete reports success; the removed Id is then missing, so
        // LoadAsync falls back to the first hall.
        if (await _setup.DeleteSectionAsync(_dialogs, this, _sections[_sectionBox.SelectedIndex]))
        {
            await LoadAsync();
        }
    }

    private void SelectSection(Guid sectionId)
    {
        var index = _sections.ToList().FindIndex(s => s.Id == sectionId);
        // The index is set only when it differs, so a hall that is already selected does not fire
        // SelectionChanged and load its tables a second time.
        if (index >= 0 && index != _sectionBox.SelectedIndex)
        {
            _sectionBox.SelectedIndex = index;
        }
    }

    private async Task AddAsync()
    {
        var section = SelectedSection;
        if (section == Guid.Empty)
        {
            return;
        }

        var name = await FloorSetupAsk.TextAsync("Нова маса", "Име на новата маса", "", n => _setup.TableNameProblemAsync(n));
        if (name == null)
        {
            return;
        }

        // Starts as (false, null): when no type picker is shown, the table is created without a
        // type. When the picker is shown, valid false means cancel and nothing is created.
        var type = (valid: false, value: (TableType?)null);
        // The assignment inside the condition refreshes _types before the store is asked whether
        // any types exist.
        if (_plan != null && (_types = await _setup.TypesAsync(_pictures)).Count > 0)
        {
            type = await FloorSetupAsk.TableTypeAsync(name, _types, _pictures);
            if (!type.valid)
            {
                return;
            }
        }

        // The table is created only after both the name and the type are settled, so cancelling
        // either dialog leaves nothing behind.
        var table = await _setup.CreateTableAsync(section, name);
        if (type.value != null)
        {
            await ApplyTypeAsync(section, table.Id, type.value);
        }

        await LoadTablesAsync();
        Pick(table.Id);
    }

    private async Task ChangeTypeAsync()
    {
        if (_plan == null || SelectedTable is not { } table)
        {
            return;
        }

        // When no types exist, the user is told where to add them and nothing changes.
        if ((_types = await _setup.TypesAsync(_pictures)).Count == 0)
        {
            await _dialogs.InformAsync(this, "Сè уште нема типови маси. Додај ги во „Уреди распоред → Типови маси…“.");
            return;
        }

        var (chosen, value) = await FloorSetupAsk.TableTypeAsync(table.Name, _types, _pictures);
        if (!chosen)
        {
            return;
        }

        // A chosen value may be null, and it is passed on unchanged to ApplyTypeAsync.
        await ApplyTypeAsync(SelectedSection, table.Id, value);
        await LoadTablesAsync();
        Pick(table.Id);
    }

    private async Task ApplyTypeAsync(Guid section, Guid tableId, TableType? type)
    {
        // The picture's pixel size is handed to FloorSetup; when no image comes back, both width
        // and height are 0.
        var image = _pictures.Get(type?.ImageFile);

        await _setup.ApplyTypeAsync(section, tableId, type, image?.PixelSize.Width ?? 0, image?.PixelSize.Height ?? 0);
    }

    private async Task RenameAsync()
    {
        if (SelectedTable is not { } table)
        {
            return;
        }

        // The validator also receives the current name, separately from the new one.
        var name = await FloorSetupAsk.TextAsync("Преименувај маса", $"Ново име за „{table.Name}“", table.Name, n => _setup.TableNameProblemAsync(n, table.Name));
        if (name == null)
        {
            return;
        }

        await _setup.RenameTableAsync(table.Id, table.Name, name);
        await LoadTablesAsync();
        Pick(table.Id);
    }

    private async Task DeleteAsync()
    {
        if (SelectedTable is not { } table)
        {
            return;
        }

        // The list is reloaded only when the delete returns a non-null result.
        if (await _setup.DeleteTableAsync(_dialogs, this, table.Id, table.Name) != null)
        {
            await LoadTablesAsync();
        }
    }

    /// <summary>Со стрелки се движи селектираната маса низ страницата.</summary>
    public override bool OnKey(Key key, KeyModifiers modifiers = KeyModifiers.None)
    {
        // Up and Down move the list selection one row and report the key as handled; every other
        // key goes to the base page.
        if (key is Key.Up or Key.Down)
        {
            _list.Step(key == Key.Down ? 1 : -1);
            return true;
        }

        return base.OnKey(key, modifiers);
    }
}
