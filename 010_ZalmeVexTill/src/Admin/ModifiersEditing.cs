/*
 * Edits modifier groups, their options, where each group applies, and which products are combos,
 * each through the optional editor after asking the user through the dialogs. Every method that
 * changes something returns false or null and calls nothing when there is no editor, when an input
 * is missing or when the user cancels a prompt; true means the editor was called. Names come from
 * one shared prompt that trims and rejects empty text, and prices and quantities come from number
 * prompts with fixed bounds. A combo change rebuilds the whole component list from the setup and
 * hands it to the editor's set call, and an empty list ends the combo.
 */
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Till;

/// <summary>
/// The modifiers page's work: groups of options (a variant to choose or extras to add), where
/// they apply (product groups and single products) and combo products with their components.
/// Without an editor (modifiers come from Stratus or the ERP) nothing is changed.
/// </summary>
public sealed class ModifiersEditing(IModifierEditor? editor, IMasterDataStore masterData, ITillDialogs dialogs,
    Func<Task<ProductInfo?>> pickProduct)
{
    /// <summary>
    /// Variant groups always read as a single choice; extras show their limit only when MaxChoices
    /// is positive, e.g. 3 gives "Додатоци (до 3)" and 0 gives plain "Додатоци".
    /// </summary>
    public static string KindText(ModifierGroup group) => group.Kind == ModifierKind.Variant
        ? "Избор (една)"
        : group.MaxChoices > 0 ? $"Додатоци (до {group.MaxChoices})" : "Додатоци";

    /// <summary>
    /// Unpaid options show nothing; paid ones show the wire form of the delta with a plus added
    /// only when it is positive, so zero gets no sign.
    /// </summary>
    public static string PriceText(ModifierGroup? group, ModifierOption option) => option.IsPaid
        ? (option.PriceDelta.Minor > 0 ? "+" : string.Empty) + option.PriceDelta.ToWire()
        : string.Empty;

    /// <summary>
    /// Only options linked to a product get a text, and a missing product falls back as in
    /// ProductNameAsync.
    /// </summary>
    public async Task<string> SoldAsTextAsync(ModifierOption option) =>
        option.ProductId is { } id ? "се продава како " + await ProductNameAsync(id).ConfigureAwait(false) : string.Empty;

    /// <summary>
    /// A product gone from master data is shown by its id with a note that it is missing, so stale
    /// ids still render.
    /// </summary>
    public async Task<string> ProductNameAsync(long productId) =>
        (await masterData.GetProductAsync(productId).ConfigureAwait(false))?.Name ?? $"артикл {productId} (го нема)";

    public async Task SetGroupTargetAsync(ModifierGroup group, long productGroupId, bool on)
    {
        // Without an editor the change is skipped silently; product-group targets use "g", where
        // single products use "p".
        if (editor is not null) await editor.SetTargetAsync(group.Id, "g", productGroupId, on).ConfigureAwait(false);
    }

    public async Task<bool> AddTargetProductAsync(object owner, ModifierGroup? group)
    {
        // The picker opens only after the editor and group checks pass, so it never opens when
        // nothing could be saved; a cancelled pick returns false.
        if (editor is null || group is null || await pickProduct().ConfigureAwait(false) is not { } product) return false;
        await editor.SetTargetAsync(group.Id, "p", product.Id, true).ConfigureAwait(false);
        return true;
    }

    public async Task<bool> RemoveTargetProductAsync(ModifierGroup? group, long? productId)
    {
        if (editor is null || group is null || productId is not { } id) return false;
        await editor.SetTargetAsync(group.Id, "p", id, false).ConfigureAwait(false);
        return true;
    }

    public async Task<bool> AddGroupAsync(object owner)
    {
        // The name is asked first, then the kind; cancelling either prompt adds nothing.
        if (editor is null || await NameAsync(owner, "Нова група додатоци", string.Empty) is not { } name) return false;
        var kind = await dialogs.ChooseAsync(owner, "Каква е групата?",
        [
            new DialogChoice("Избор: се бира една опција (на пр. големина)", nameof(ModifierKind.Variant), Emphasis.Normal, true),
            new DialogChoice("Додатоци: се додаваат по желба", nameof(ModifierKind.Extra), Emphasis.Normal, true),
        ]).ConfigureAwait(false);
        if (kind is null) return false;
        var variant = kind == nameof(ModifierKind.Variant);
        // Variant groups get minimum and maximum 1, so exactly one option must be chosen; extras
        // get 0 and 10, so none are required and at most ten are allowed.
        await editor.AddGroupAsync(name, variant ? ModifierKind.Variant : ModifierKind.Extra, variant ? 1 : 0, variant ? 1 : 10).ConfigureAwait(false);
        return true;
    }

    public async Task<bool> EditGroupAsync(object owner, ModifierGroup? group)
    {
        if (editor is null || group is null || await NameAsync(owner, "Група додатоци", group.Name).ConfigureAwait(false) is not { } name)
            return false;
        // Only the name changes; kind and choice limits are passed back as they were.
        await editor.UpdateGroupAsync(group.Id, name, group.Kind, group.MinChoices, group.MaxChoices).ConfigureAwait(false);
        return true;
    }

    public async Task<bool> RemoveGroupAsync(object owner, ModifierGroup? group)
    {
        // The confirmation is marked dangerous because removing the group also removes its
        // options.
        if (editor is null || group is null
            || !await dialogs.AskAsync(owner, $"Да се избрише групата „{group.Name}“ со нејзините опции?", "Избриши", danger: true).ConfigureAwait(false))
            return false;
        await editor.RemoveGroupAsync(group.Id).ConfigureAwait(false);
        return true;
    }

    public async Task<bool> AddOptionAsync(object owner, ModifierGroup? group)
    {
        if (editor is null || group is null || await NameAsync(owner, "Нова опција", string.Empty) is not { } name)
            return false;
        // The surcharge is asked in denars between -100000 and 100000, starting at 0; a negative
        // value lowers the price.
        if (await dialogs.NumberAsync(owner, $"Доплата за „{name}“ (ден.)", 0, -100_000, 100_000).ConfigureAwait(false) is not { } price)
            return false;
        // New options start with no linked product.
        await editor.AddOptionAsync(group.Id, name, Money.FromDecimal(price), null).ConfigureAwait(false);
        return true;
    }

    public async Task<bool> EditOptionAsync(object owner, ModifierGroup? group, ModifierOption? option)
    {
        if (editor is null || group is null || option is null
            || await NameAsync(owner, "Опција", option.Name) is not { } name)
            return false;
        if (await dialogs.NumberAsync(owner, $"Доплата за „{name}“ (ден.)", option.PriceDelta.Amount, -100_000, 100_000).ConfigureAwait(false)
            is not { } price)
            return false;
        // The option's product link is kept; only the name and surcharge are edited.
        await editor.UpdateOptionAsync(option.Id, name, Money.FromDecimal(price), option.ProductId).ConfigureAwait(false);
        return true;
    }

    public async Task<bool> RemoveOptionAsync(ModifierOption? option)
    {
        if (editor is null || option is null) return false;
        await editor.RemoveOptionAsync(option.Id).ConfigureAwait(false);
        return true;
    }

    /// <summary>Picks the product that becomes a combo; its id (its components come next).</summary>
    public async Task<long?> AddComboAsync(object owner, ModifierSetup setup) =>
        editor is null ? null : (await pickProduct().ConfigureAwait(false))?.Id;

    public async Task<bool> AddComponentAsync(object owner, ModifierSetup setup, long? productId)
    {
        // A combo id and a picked component are both needed before anything else is asked.
        if (editor is null || productId is not { } combo || await pickProduct() is not { } component) return false;
        // A combo cannot list itself as a component; the user is told and nothing changes.
        if (component.Id == combo)
        {
            await dialogs.InformAsync(owner, "Менито не може да го содржи самото себе.").ConfigureAwait(false);
            return false;
        }
        // The quantity ranges from 0.001 to 1000 and starts at 1.
        if (await dialogs.NumberAsync(owner, $"Количина на „{component.Name}“ во менито", 1, 0.001m, 1000).ConfigureAwait(false) is not { } quantity)
            return false;
        // Any entry for the same component is dropped first, so re-adding replaces its quantity
        // rather than duplicating it: a component held at 1 and re-added at 2 ends as a single
        // entry at 2.
        var items = setup.ComboOf(combo).Where(i => i.ComponentProductId != component.Id).ToList();
        items.Add(new ComboItem(combo, component.Id, Quantity.FromDecimal(quantity)));
        await editor.SetComboAsync(combo, items).ConfigureAwait(false);
        return true;
    }

    public async Task<bool> RemoveComponentAsync(ModifierSetup setup, long? productId, ComboItem? item)
    {
        if (editor is null || productId is not { } combo || item is null) return false;
        // Filtering by component id removes every entry of that component.
        await editor.SetComboAsync(combo, [.. setup.ComboOf(combo).Where(i => i.ComponentProductId != item.ComponentProductId)]).ConfigureAwait(false);
        return true;
    }

    public async Task<bool> RemoveComboAsync(object owner, long? productId)
    {
        if (editor is null || productId is not { } combo
            || !await dialogs.AskAsync(owner, $"„{await ProductNameAsync(combo)}“ повеќе нема да е мени. Продолжи?", "Отстрани",
                danger: true).ConfigureAwait(false))
            return false;
        // Sending an empty list is what ends the combo.
        await editor.SetComboAsync(combo, []).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// A cancelled prompt or text that is empty after trimming gives null, which every caller
    /// treats as a cancel.
    /// </summary>
    private async Task<string?> NameAsync(object owner, string title, string value) =>
        (await dialogs.TextAsync(owner, title, "Назив", value, 40, false).ConfigureAwait(false))?.Trim() is { Length: > 0 } name ? name : null;
}
