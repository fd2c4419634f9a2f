using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Licensing;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Till;

/// <summary>The products page's and the product editor's checks and work; the pages show and ask.</summary>
public static class ProductsEditing
{
    /// <summary>The highest price a product may have, in denars.</summary>
    private const decimal HighestPrice = 10_000_000m;

    /// <summary>The VAT groups a new product may take: Г alone for a till outside VAT, the others for a VAT payer.</summary>
    public static IEnumerable<VatRate> AllowedRates(VatRules rules) =>
        rules.Rates.Where(r => rules.IsVatPayer ? r.Group != VatGroup.G : r.Group == VatGroup.G);

    public static string Letter(VatGroup group) => group.Letter();

    public static string RateText(VatRate rate) =>
        $"{rate.Group.Letter()} — {(rate.Rate.Hundredths / 100m).ToString("0.##", CultureInfo.InvariantCulture)}%";

    public static string PriceText(Money price) => price.ToWire();

    /// <summary>The typed price in denars; -1 when it cannot be read or is out of range.</summary>
    public static decimal ReadPrice(string? text)
    {
        var value = (text ?? string.Empty).Trim().Replace(',', '.');
        return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var price)
               && price >= 0 && price <= HighestPrice && decimal.Round(price, 2) == price
            ? price
            : -1;
    }

    /// <summary>The short name follows the description while it was left as the description.</summary>
    public static string ShortNameFollowing(string lastName, string? name, string? shortName) =>
        string.IsNullOrEmpty(shortName) || shortName == lastName ? name ?? string.Empty : shortName;

    public static string OriginText(bool editable) => editable
        ? "Производот е на касата: се уредува тука."
        : "Производот доаѓа од Stratus или од надворешниот систем: се уредува таму, касата го добива сама.";

    public static string SavedText(CatalogDraft draft) => $"Зачувано: {draft.Name.Trim()}";

    /// <summary>Asks for a group name and makes the group; true when one was made.</summary>
    public static async Task<bool> NewGroupAsync(ICatalogEditor catalog, ITillDialogs dialogs, object owner)
    {
        var name = (await dialogs.TextAsync(owner, "Нова група", "Име на групата", string.Empty, 40, false).ConfigureAwait(false))?.Trim();
        if (string.IsNullOrEmpty(name)) return false;
        await catalog.CreateGroupAsync(name).ConfigureAwait(false);
        return true;
    }

    /// <summary>Checks and saves a product (new when <paramref name="id"/> is null); its id, or null when refused.</summary>
    public static async Task<long?> SaveAsync(ICatalogEditor catalog, ITillDialogs dialogs, object owner, long? id, CatalogDraft draft)
    {
        var code = draft.Code.Trim();
        var name = draft.Name.Trim();
        string? problem = code.Length == 0 ? "Внесете шифра."
            : name.Length == 0 ? "Внесете опис."
            : draft.Uom.Trim().Length == 0 ? "Внесете единица мерка (на пример ком)."
            : await catalog.CodeTakenAsync(code, id) ? $"Шифрата {code} ја има друг производ."
            : null;
        if (problem is not null)
        {
            await dialogs.InformAsync(owner, problem).ConfigureAwait(false);
            return null;
        }
        if (draft.Price.Minor == 0 && !await dialogs.AskAsync(owner, "Цената е 0. Да се зачува сепак?", "Зачувај"))
            return null;
        var clean = draft with
        {
            Code = code, Name = name, Uom = draft.Uom.Trim(),
            ShortName = string.IsNullOrWhiteSpace(draft.ShortName) ? name : draft.ShortName.Trim(),
        };
        try
        {
            if (id is { } existing)
            {
                await catalog.UpdateProductAsync(existing, clean);
                return existing;
            }
            return await catalog.CreateProductAsync(clean);
        }
        catch (InvalidOperationException ex)
        {
            // The licence's product limit speaks here.
            await dialogs.InformAsync(owner, ex.Message).ConfigureAwait(false);
            return null;
        }
    }

    /// <summary>Takes a product out of sale, or back in; true when it changed.</summary>
    public static async Task<bool> RetireOrRestoreAsync(ICatalogEditor catalog, ITillDialogs dialogs, object owner, CatalogEntry entry)
    {
        if (!entry.IsLocal)
        {
            await dialogs.InformAsync(owner, OriginText(false)).ConfigureAwait(false);
            return false;
        }
        try
        {
            if (entry.IsRemoved)
            {
                await catalog.RestoreProductAsync(entry.Id);
                return true;
            }
            if (!await dialogs.AskAsync(owner, $"„{entry.Name}“ повеќе нема да се продава. Да се тргне?", "Тргни", danger: true))
                return false;
            await catalog.RetireProductAsync(entry.Id);
            return true;
        }
        catch (InvalidOperationException ex)
        {
            await dialogs.InformAsync(owner, ex.Message).ConfigureAwait(false);
            return false;
        }
    }
}

/// <summary>Whether this till may edit its modifiers: only a till with its own licence does; Stratus and the ERP send theirs.</summary>
public static class ModifierAvailability
{
    /// <summary>Whether the till runs under a licence (its own, Stratus's or the ERP's).</summary>
    public static bool IsLicensed(IServiceProvider services) =>
        services.GetService<EditionService>()?.Current.Kind is { } kind && kind != EditionKind.Free;

    public static async Task<bool> IsReadOnlyAsync(IServiceProvider services)
    {
        if (services.GetService<EditionService>() is not { } editions) return true;
        return (await editions.RefreshAsync().ConfigureAwait(false)).Kind != EditionKind.Desktop;
    }
}
