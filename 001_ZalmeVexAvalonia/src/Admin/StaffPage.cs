/*
 * Shows staff members in a catalogue list and lets the user add, edit, retire or restore them
 * through a StaffAdmin built from the page's services. Every reload goes through ShowListAsync,
 * which asks StaffAdmin for the rows, counts keys per user when a key store exists, re-selects a
 * given user and then lets ShowSelected update the Edit and Retire buttons. Edits run in a modal
 * StaffEditDialog, and afterwards the list is reloaded with the saved or edited user selected.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>The whole-screen staff list: the users with their roles and keys, and buttons to add, edit and retire.</summary>
public sealed class StaffPage : PageDialog
{
    private readonly StaffAdmin _staff;
    private readonly UserInfo _user;
    private readonly CatalogueList _list;
    private readonly CheckBox _showRetired = new()
    {
        Content = "Прикажи ги отстранетите",
        FontSize = 16,
        VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly Tap _edit;
    private readonly Tap _retire;
    /// <summary>
    /// Set while an edit dialog is open; EditAsync returns at once while it is true, so a second
    /// click, Enter or F2 cannot open another dialog.
    /// </summary>
    private bool _editing;

    public StaffPage(AdminContext context) : base("Корисници", 1100, 721)
    {
        _user = context.User;
        // The editor is required, so a missing registration throws here; the key store and clock
        // come from GetService and may be null when not registered.
        _staff = new StaffAdmin(
            context.Services.GetRequiredService<IStaffEditor>(),
            context.Services.GetService<IUserKeyStore>(),
            context.Services.GetService<IClock>(),
            context.Dialogs);

        // Without a key store the keys column is left out.
        _list = _staff.Keys == null
            ? CatalogueList.Of("*,160,120,110", ["Име", "Улога", "Попуст", "Извор"])
            : CatalogueList.Of("*,160,120,150,110", ["Име", "Улога", "Попуст", "Клуч / картичка", "Извор"]);
        Tap add = new("Нов корисник", "F2", TapKind.Go) { Width = 220, Height = 52 };
        add.Click += async (_, _) => await EditAsync(null);

        _edit = new Tap("Едитирај", "Enter") { Width = 190, Height = 52 };
        _edit.Click += async (_, _) => await EditSelectedAsync();

        StackPanel header = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Margin = new global::Avalonia.Thickness(0, 0, 0, 10),
        };
        header.Children.Add(add);
        header.Children.Add(_edit);
        _showRetired.Margin = new global::Avalonia.Thickness(12, 0, 0, 0);
        header.Children.Add(_showRetired);
        _showRetired.IsCheckedChanged += async (_, _) => await ShowListAsync();
        _list.SelectionChanged += ShowSelected;
        // Activating a row opens the editor for the selected user, as Enter does.
        _list.Activated += () => EditSelectedAsync();

        DockPanel layout = new();
        DockPanel.SetDock(header, Dock.Top);
        layout.Children.Add(header);
        layout.Children.Add(_list);
        Body = layout;
        // Отстрани / Врати follows the selection: only a local user can be retired.
        _retire = new Tap("Отстрани", null, TapKind.Danger)
        {
            Width = 190,
            Height = 56,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left,
        };
        _retire.Click += async (_, _) => await RetireAsync();
        SetFooter(_retire);
        // Loading waits for attachment and runs again on every attach, so the list is refreshed
        // each time the page is attached.
        AttachedToVisualTree += async (_, _) => await ShowListAsync();
    }

    /// <summary>
    /// Retired greys the name cell of retired users; Local and Remote colour the origin cell by
    /// whether the user is local.
    /// </summary>
    private static readonly global::Avalonia.Media.IBrush Retired = Ui.Brush("#96A0AA");
    private static readonly global::Avalonia.Media.IBrush Local = Ui.Brush("#276E3C");
    private static readonly global::Avalonia.Media.IBrush Remote = Ui.Brush("#78828C");

    private async Task ShowListAsync(long? select = null)
    {
        // Retired users are only fetched while the checkbox is ticked; an unset (null) state
        // counts as unticked.
        IReadOnlyList<StaffRow> rows = await _staff.ListAsync(_showRetired.IsChecked == true);
        List<CatalogueRow> listed = [];
        foreach (StaffRow row in rows)
        {
            // The origin is the last column: index 3 without the keys column, 4 with it, matching
            // the column lists above.
            int origin = _staff.Keys == null ? 3 : 4;
            Dictionary<int, global::Avalonia.Media.IBrush> inks = new() { [origin] = row.Entry.IsLocal ? Local : Remote };
            if (row.Entry.IsRetired) inks[0] = Retired;
            string[] cells = _staff.Keys == null
                ? [row.Name, row.Role, row.Discount, row.Origin]
                : [row.Name, row.Role, row.Discount, KeysCell(await _staff.CountKeysAsync(row.Entry.Id)), row.Origin];
            listed.Add(new CatalogueRow(row.Entry, cells, null, inks));
        }
        _list.SetRows(listed);
        // After a reload, the row whose StaffEntry has this Id is selected, if such a row is
        // listed.
        if (select is long id) _list.SelectWhere(tag => (tag as StaffEntry)?.Id == id);
        ShowSelected();
    }

    /// <summary>The keys a cashier holds — nothing for a man who holds none.</summary>
    private static string KeysCell(int count) => count switch
    {
        0 => string.Empty,
        1 => "1 клуч",
        _ => $"{count} клуча",
    };

    /// <summary>The Edit and Retire buttons follow the selection.</summary>
    private void ShowSelected()
    {
        StaffEntry? entry = _list.SelectedTag as StaffEntry;
        _edit.Enabled = entry != null;
        _retire.Enabled = entry != null && entry.IsLocal;
        // A retired user's button reads Врати (restore) instead of Отстрани; with nothing selected
        // both buttons are disabled.
        _retire.Label = entry != null && entry.IsRetired ? "Врати" : "Отстрани";
    }

    private Task EditSelectedAsync() => _list.SelectedTag is StaffEntry entry ? EditAsync(entry) : Task.CompletedTask;

    /// <summary>Creates a user (no entry), or edits one; the list is reloaded after the dialog closes.</summary>
    private async Task EditAsync(StaffEntry? entry)
    {
        if (_editing) return;
        _editing = true;
        try
        {
            object? saved = await DialogLayer.Current.ShowAsync<object?>(new StaffEditDialog(_staff, entry, _user.Id));
            // A long result from the dialog selects that user; otherwise the edited entry's id is
            // used, and for a new user with no such result nothing is selected.
            await ShowListAsync(saved as long? ?? entry?.Id);
        }
        finally { _editing = false; }
    }

    private async Task RetireAsync()
    {
        // The Enabled check repeats ShowSelected's rule, so an unselected or non-local user is not
        // passed on even if a click arrives.
        if (!_retire.Enabled || _list.SelectedTag is not StaffEntry entry) return;
        // The list is reloaded, keeping the same user selected, only when RetireOrRestoreAsync
        // reports true.
        if (await _staff.RetireOrRestoreAsync(this, entry, _user.Id)) await ShowListAsync(entry.Id);
    }

    /// <summary>Selects the given staff entry in the list.</summary>
    internal void ShowForShot(StaffEntry entry) => _list.SelectTag(entry);

    /// <summary>F2 adds a new user and ↵ opens the selected one.</summary>
    public override bool OnKey(global::Avalonia.Input.Key key, global::Avalonia.Input.KeyModifiers modifiers = global::Avalonia.Input.KeyModifiers.None)
    {
        switch (key)
        {
            // The edit tasks are started without being awaited and the key is reported handled at
            // once; all other keys go to the base page.
            case global::Avalonia.Input.Key.Enter: EditSelectedAsync(); return true;
            case global::Avalonia.Input.Key.F2: EditAsync(null); return true;
            default: return base.OnKey(key, modifiers);
        }
    }
}
