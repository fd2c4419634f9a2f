/*
 * Shows the product catalogue as a searchable list and is the hub for adding, editing, retiring
 * and restoring products, and for opening the look, modifier and allergen dialogs. VAT rules and
 * product groups are loaded once the page is attached, and the list is filled after them. Typing
 * in the search box reloads the list after a short pause. Selection drives which buttons are
 * enabled and what the retire button says. Add and edit go through one guarded method that reopens
 * the list afterwards with the changed or new product selected.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Admin;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Dialogs;

/// <summary>
/// Product master data on one page: the whole catalogue, local and central items,
/// searchable by name or code. Products are added and edited here; local items can be
/// retired and restored. The button look, the group look, modifiers and allergens are
/// opened from the footer for the selected product.
/// </summary>
public sealed class ProductsPage : PageDialog
{
    private readonly AdminContext _context;
    private readonly ICatalogEditor _catalog;
    private readonly IMasterDataStore _masterData;
    private readonly TextBox _search;
    private readonly CatalogueList _list;
    private readonly Tap _edit;
    private readonly Tap _retire;
    /// <summary>
    /// Stays null until LoadAsync finishes, and EditAsync refuses to open the editor while it is
    /// null.
    /// </summary>
    private VatRules? _vatRules;
    /// <summary>
    /// Cached group list, used to find a product's group colour; reloaded after each completed
    /// edit.
    /// </summary>
    private IReadOnlyList<ProductGroupInfo> _groups = [];
    /// <summary>
    /// Holds the pending search delay so that the next keystroke can cancel it.
    /// </summary>
    private CancellationTokenSource? _typing;
    /// <summary>
    /// Set while the edit dialog is open, so the button, F2, Enter or a double activation cannot
    /// open a second editor.
    /// </summary>
    private bool _editing;

    public ProductsPage(AdminContext context)
        : base("Артикли", 1320, 760)
    {
        ArgumentNullException.ThrowIfNull(context);
        _context = context;
        _catalog = context.Services.GetRequiredService<ICatalogEditor>();
        _masterData = context.Services.GetRequiredService<IMasterDataStore>();

        _search = new TextBox
        {
            FontSize = 16,
            Height = 38,
            VerticalContentAlignment = VerticalAlignment.Center,
            PlaceholderText = "Барај (назив или шифра)",
        };
        _list = new CatalogueList(
        [
            new("Шифра", "86"),
            new("Опис", "*"),
            new("Група", "130"),
            new("Цена", "96", Right: true),
            new("ДДВ", "60"),
            new("Единица", "84"),
            new("МК", "48"),
            new("Извор", "76"),
        ]);

        var add = new Tap("Нов продукт", "F2", TapKind.Primary, null, 15) { Width = 190, Height = 46, Margin = new global::Avalonia.Thickness(10, 0, 0, 0) };
        add.Click += async (_, _) => await EditAsync(null);
        _edit = new Tap("Едитирај", "Enter", TapKind.Neutral, null, 15) { Width = 170, Height = 46, Margin = new global::Avalonia.Thickness(10, 0, 0, 0) };
        _edit.Click += async (_, _) => await EditSelectedAsync();

        var toolbar = new DockPanel { Margin = new global::Avalonia.Thickness(0, 0, 0, 10) };
        // Right-docked children stack from the right in the order they are added, so _edit sits at
        // the far edge, add sits to its left, and the search box, added last, fills the rest.
        DockPanel.SetDock(_edit, Dock.Right);
        DockPanel.SetDock(add, Dock.Right);
        toolbar.Children.Add(_edit);
        toolbar.Children.Add(add);
        toolbar.Children.Add(_search);
        _search.TextChanged += (_, _) => ListSoonAsync();
        _list.SelectionChanged += ShowSelected;
        _list.Activated += () => EditSelectedAsync();

        var content = new DockPanel();
        DockPanel.SetDock(toolbar, Dock.Top);
        content.Children.Add(toolbar);
        content.Children.Add(_list);
        Body = content;

        _retire = new Tap("Отстрани", null, TapKind.Danger, null, 15) { Width = 130, Height = 56, Margin = new global::Avalonia.Thickness(0, 0, 10, 0), HorizontalAlignment = HorizontalAlignment.Left };
        _retire.Click += async (_, _) => await RetireAsync();
        SetFooter(_retire);
        AddButton("Боја и слика на копчето", OpenProductLookAsync, TapKind.Neutral, 140);
        AddButton("Боја и слика на групата", OpenGroupLookAsync, TapKind.Neutral, 140);
        AddButton("Додатоци и комбинации", OpenModifiersAsync, TapKind.Neutral, 140);
        AddButton("Алергени и опис", OpenMenuInfoAsync, TapKind.Neutral, 140);

        AttachedToVisualTree += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        _vatRules = await _masterData.GetVatRulesAsync();
        _groups = (await _masterData.GetGroupsAsync()).ToList();
        await ShowListAsync();
    }

    private async Task ListSoonAsync()
    {
        // Example: typing "a" and then "b" within 200 ms cancels the first wait, so the list is
        // queried only once, for "ab".
        _typing?.Cancel();
        _typing = new CancellationTokenSource();
        var token = _typing.Token;
        try
        {
            // Wait until the typing pauses; a newer key cancels the earlier wait.
            await Task.Delay(200, token);
            await ShowListAsync();
        }
        catch (TaskCanceledException)
        {
        }
    }

    /// <param name="select">A product to show selected after the list is filled.</param>
    private async Task ShowListAsync(long? select = null)
    {
        var all = await _catalog.ListAsync(_search.Text ?? string.Empty);
        // Removed products get this brush for the whole row; local and other entries get their own
        // brush on the source column only.
        var removed = Ui.Brush("#96A0AA");
        var local = Ui.Brush("#276E3C");
        var office = Ui.Brush("#78828C");
        _list.SetRows(all.Select(e => new CatalogueRow(
            e,
            [
                e.Code,
                e.IsRemoved ? e.Name + " (отстранет)" : e.Name,
                e.GroupName,
                MoneyText.Format(e.Price),
                ProductsEditing.Letter(e.VatGroup),
                e.Uom,
                e.MadeInMk ? "да" : string.Empty,
                e.IsLocal ? "касата" : "Stratus",
            ],
            e.IsRemoved ? removed : null,
            new Dictionary<int, IBrush> { [7] = e.IsLocal ? local : office })));
        if (select is { } id)
        {
            _list.SelectWhere(t => t is CatalogEntry entry && entry.Id == id);
        }
        // Called even without a selection target, so the button states match whatever the rebuilt
        // list now has selected.
        ShowSelected();
    }

    private CatalogEntry? Selected() => _list.SelectedTag as CatalogEntry;

    private void ShowSelected()
    {
        var entry = Selected();
        _edit.Enabled = entry is not null;
        // Only local products can be retired or restored; for a removed one, the same button is
        // relabelled to restore it.
        _retire.Enabled = entry is { IsLocal: true };
        _retire.Label = entry is { IsRemoved: true } ? "Врати" : "Отстрани";
    }

    private Task EditSelectedAsync()
    {
        var entry = Selected();
        return entry is null ? Task.CompletedTask : EditAsync(entry);
    }

    /// <summary>
    /// A new product is found afterwards as the id that was not in the catalogue before,
    /// so it can be shown selected.
    /// </summary>
    private async Task EditAsync(CatalogEntry? entry)
    {
        if (_vatRules is null || _editing)
        {
            return;
        }
        _editing = true;
        try
        {
            // For a new product, the ids present before the dialog opens are recorded so that the
            // new id can be found afterwards; an edit needs no snapshot.
            var before = entry is null
                ? (await _catalog.ListAsync(string.Empty)).Select(e => e.Id).ToHashSet()
                : [];
            // A null result means the dialog was cancelled, so nothing is reloaded.
            if (await DialogLayer.Current.ShowAsync(new ProductEditDialog(_catalog, _masterData, _context.Dialogs, _vatRules, entry)) is null)
            {
                return;
            }
            // Groups are reloaded so that the group colour looked up later comes from the current
            // list.
            _groups = (await _masterData.GetGroupsAsync()).ToList();
            var id = entry?.Id
                ?? (await _catalog.ListAsync(string.Empty)).Select(e => e.Id).FirstOrDefault(id => !before.Contains(id));
            await ShowListAsync(id);
        }
        finally
        {
            // Reset in finally so that a cancelled or failed edit does not leave the page unable
            // to open the editor again.
            _editing = false;
        }
    }

    private async Task RetireAsync()
    {
        // The Enabled check keeps non-local products from reaching the retire or restore step.
        if (Selected() is not { } entry || !_retire.Enabled)
        {
            return;
        }
        // The list is rebuilt only when the helper reports a change, and the product stays
        // selected so its new state and button label show.
        if (await ProductsEditing.RetireOrRestoreAsync(_catalog, _context.Dialogs, this, entry))
        {
            await ShowListAsync(entry.Id);
        }
    }

    /// <summary>
    /// The look of the selected product's own button; the group's colour is passed along.
    /// </summary>
    private async Task OpenProductLookAsync()
    {
        if (Selected() is not { } entry)
        {
            await _context.Dialogs.InformAsync(this, "Изберете артикл од листата.");
            return;
        }
        // The parent colour is null when the product has no group or the group is not in the
        // cached list.
        var parentColor = entry.GroupId is { } groupId
            ? _groups.FirstOrDefault(g => g.Id == groupId)?.Color
            : null;
        await DialogLayer.Current.ShowAsync(new ButtonLookDialog(_context.Services.GetRequiredService<IButtonLookEditor>(), _context.Dialogs, ButtonKind.Product, entry.Id, entry.Price.Amount, parentColor));
    }

    /// <summary>
    /// The allergens and the item description of the item selected on this page, as the
    /// guest sees them in the QR menu.
    /// </summary>
    private async Task OpenMenuInfoAsync()
    {
        if (Selected() is not { } entry)
        {
            await _context.Dialogs.InformAsync(this, "Изберете артикл од листата.");
            return;
        }
        await DialogLayer.Current.ShowAsync(new ProductMenuDialog(
            _context.Services.GetRequiredService<IProductMenuStore>(),
            _context.Dialogs,
            entry.Id,
            entry.Name));
    }

    /// <summary>
    /// The look of the selected product's group.
    /// </summary>
    private async Task OpenGroupLookAsync()
    {
        if (Selected() is not { GroupId: { } groupId })
        {
            await _context.Dialogs.InformAsync(this, "Изберете артикл што има група.");
            return;
        }
        // A group button is edited with a price of 0 and no parent colour, unlike a product
        // button.
        await DialogLayer.Current.ShowAsync(new ButtonLookDialog(_context.Services.GetRequiredService<IButtonLookEditor>(), _context.Dialogs, ButtonKind.Group, groupId, 0, null));
    }

    private async Task OpenModifiersAsync()
    {
        // Whether the modifiers page opens read-only is worked out before it is shown.
        await DialogLayer.Current.ShowAsync(new ModifiersPage(
            _context.Services,
            _context.Dialogs,
            await ModifierAvailability.IsReadOnlyAsync(_context.Services)));
    }

    /// <summary>
    /// Selects the row of the product with the given code.
    /// </summary>
    internal void SelectForShot(string code) =>
        _list.SelectWhere(t => t is CatalogEntry entry && entry.Code == code);

    public override bool OnKey(Key key, KeyModifiers modifiers = KeyModifiers.None)
    {
        if (key == Key.F2)
        {
            // Both keys start their work without awaiting; the _editing guard in EditAsync stops
            // repeated presses from stacking editors.
            _ = EditAsync(null);
            return true;
        }
        if (key == Key.Enter)
        {
            _ = EditSelectedAsync();
            return true;
        }
        return base.OnKey(key, modifiers);
    }
}
