/*
 * Lets an admin edit one product's menu description and allergen set, kept through an
 * IProductMenuStore. The stored values are loaded only once the dialog is attached to the visual
 * tree, and Save does nothing until that load has succeeded. Allergens are one integer bitmask:
 * each checkbox is built from Allergens.All in order, and its position there is its bit number.
 * Saving closes the dialog with "ok", and Cancel closes it with null.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using ZalmeVex.Core.Application;
using ZalmeVex.Till;
using Avalonia.Input;
using ZalmeVex.Avalonia.Controls;

namespace ZalmeVex.Avalonia.Dialogs;

/// <summary>
/// Admin's allergens and item description for one item — what the guest sees next to
/// the item in the QR menu. The chips come from the single allergen list (core).
/// </summary>
public sealed class ProductMenuDialog : Dialog<string>
{
    private readonly IProductMenuStore _store;
    private readonly ITillDialogs _dialogs;
    private readonly long _productId;
    private readonly TextBox _description;
    /// <summary>
    /// Kept in the same order as Allergens.All, so index i here is bit i of the stored mask;
    /// reordering that list changes what stored masks mean.
    /// </summary>
    private readonly List<CheckBox> _boxes = new();
    private bool _loaded;

    public ProductMenuDialog(IProductMenuStore store, ITillDialogs dialogs, long productId, string productName)
        : base(640)
    {
        _store = store;
        _dialogs = dialogs;
        _productId = productId;

        var list = new StackPanel { Spacing = 6 };
        list.Children.Add(Ui.Text($"Алергени и опис — {productName}", 20, Ui.Ink, FontWeight.Bold));
        list.Children.Add(Ui.Text("Ги гледа гостинот во менито преку QR кодот на масата.", 14, Ui.Muted));
        list.Children.Add(Ui.Text("Опис (на пр. „3 јајца, бело сирење, тост“)", 15, Ui.Muted));
        _description = new TextBox { FontSize = 16, Height = 44, MaxLength = 200, VerticalContentAlignment = VerticalAlignment.Center };
        list.Children.Add(_description);
        list.Children.Add(Ui.Text("Алергени", 15, Ui.Muted));

        var grid = new UniformGrid { Columns = 2 };
        foreach (var (_, note) in Allergens.All)
        {
            var box = new CheckBox { Content = note, FontSize = 16, MinHeight = 40 };
            _boxes.Add(box);
            grid.Children.Add(box);
        }
        list.Children.Add(grid);

        var save = new Tap("Зачувај", "Enter", TapKind.Primary, null, 17) { Width = 170, Height = 56 };
        var cancel = new Tap("Откажи", null, TapKind.Neutral, null, 17) { Width = 150, Height = 56, Margin = new global::Avalonia.Thickness(10, 0, 0, 0) };
        save.Click += async (_, _) => await SaveAsync();
        cancel.Click += (_, _) => Close(null);
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new global::Avalonia.Thickness(0, 12, 0, 0),
            Children = { save, cancel },
        };
        list.Children.Add(row);
        Child = list;

        // If loading throws, the error is shown and _loaded stays false, so Save stays inert and
        // cannot overwrite stored data with the blank form.
        AttachedToVisualTree += async (_, _) =>
        {
            try
            {
                var info = await _store.GetAsync(productId);
                _description.Text = info.Description;
                for (var i = 0; i < _boxes.Count; i++)
                {
                    // Example: a stored mask of 5 (binary 101) checks the boxes at index 0 and 2
                    // and leaves the others unchecked.
                    _boxes[i].IsChecked = (info.Allergens & (1 << i)) != 0;
                }
                _loaded = true;
            }
            catch (Exception error)
            {
                await _dialogs.InformAsync(this, error.Message);
            }
        };
    }

    public override bool OnKey(Key key, KeyModifiers modifiers = KeyModifiers.None)
    {
        if (key == Key.Enter)
        {
            // The save is started without awaiting, so the key is reported handled straight away;
            // SaveAsync's own guard covers a load that has not finished.
            _ = SaveAsync();
            return true;
        }
        return base.OnKey(key, modifiers);
    }

    private async Task SaveAsync()
    {
        // Blocks saving before a successful load, whether from the button or the Enter key.
        if (!_loaded)
        {
            return;
        }
        var allergens = 0;
        for (var i = 0; i < _boxes.Count; i++)
        {
            if (_boxes[i].IsChecked == true)
            {
                // Example: the boxes at index 0 and 2 are checked, so the mask is 1 | 4 = 5;
                // unchecked or indeterminate boxes add nothing.
                allergens |= 1 << i;
            }
        }
        try
        {
            // A null text box value is stored as an empty description.
            await _store.SetAsync(new ProductMenuInfo(_productId, allergens, _description.Text ?? string.Empty));
            Close("ok");
        }
        catch (InvalidOperationException error)
        {
            // Only InvalidOperationException is caught; the message is shown and the dialog stays
            // open so the user can retry or cancel.
            await _dialogs.InformAsync(this, error.Message);
        }
    }
}
