using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Licensing;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Till;

/// <summary>Where the kitchen stations come from: a free till keeps the one it has (Local: the admin tile says they are not in the free version); a licensed one sets them up in Stratus.</summary>
public static class StationAvailability
{
    public static async Task<StationSource> ResolveAsync(IServiceProvider services)
    {
        if (services.GetService<EditionService>() is not { } editions) return StationSource.Local;
        var edition = await editions.RefreshAsync().ConfigureAwait(false);
        return edition.Kind == EditionKind.Free ? StationSource.Local : StationSource.Stratus;
    }
}

/// <summary>The checks of a customer card (and of the till's own company on the invoice).</summary>
public static class CustomerRules
{
    /// <summary>The tax number (ЕДБ) as kept: the "MK" prefix, spaces and dashes dropped.</summary>
    public static string Edb(string text)
    {
        var edb = new string((text ?? string.Empty).Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());
        return edb.StartsWith("MK", StringComparison.OrdinalIgnoreCase) ? edb[2..] : edb;
    }

    /// <summary>Why the card cannot be kept; null when it can.</summary>
    public static string? Problem(string name, string edb, string address, string city, string phone, string email)
    {
        if (name.Trim().Length == 0) return "Внесете го името на фирмата.";
        var tax = Edb(edb);
        if (tax.Length > 0 && (tax.Length != 13 || !tax.All(char.IsAsciiDigit))) return "ЕДБ има 13 цифри.";
        if (email.Trim().Length > 0 && (!email.Contains('@', StringComparison.Ordinal) || email.Trim().Contains(' ', StringComparison.Ordinal)))
            return "Е-поштата не е во ред.";
        if (phone.Trim().Length > 0 && !phone.All(c => char.IsAsciiDigit(c) || c is '+' or ' ' or '/' or '-' or '(' or ')'))
            return "Телефонот има само цифри.";
        return address.Length > 200 || city.Length > 100 ? "Адресата е предолга." : null;
    }
}

/// <summary>The phrases a waiter taps into a line's note ("без лук; со лимон").</summary>
public static class NoteChips
{
    private static readonly string[] Default =
        ["без лук", "без кромид", "без лути", "без шеќер", "без мраз", "со лимон", "добро печено", "средно печено", "без глутен", "за носење"];

    /// <summary>The phrases of the stored or typed text (";" between them); the usual ones when it holds none.</summary>
    public static IReadOnlyList<string> Parse(string? text)
    {
        var chips = (text ?? string.Empty).Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
        return chips.Count == 0 ? Default : chips;
    }
}

/// <summary>The update page's words.</summary>
public static class UpdateWording
{
    public static string NotAsked(DateTime? lastAnswer) => lastAnswer is { } at
        ? $"Последно прашано: {at.ToString("d.M.yyyy HH:mm", CultureInfo.InvariantCulture)}."
        : "Уште не е прашано за нова верзија.";
}

/// <summary>The till's own invoice header, kept under <see cref="InvoiceHeader.LocalKey"/>; Stratus's wins where it sends one.</summary>
public static class LocalInvoiceHeader
{
    public static async Task<InvoiceHeader?> ReadAsync(ISettingsStore settings) =>
        InvoiceHeader.FromJson(await settings.GetAsync(InvoiceHeader.LocalKey).ConfigureAwait(false));

    public static Task SaveAsync(ISettingsStore settings, InvoiceHeader header) =>
        settings.SetAsync(InvoiceHeader.LocalKey, (header with { DownloadedAt = DateTime.Now }).ToJson());

    /// <summary>A first header from the company's name and tax number.</summary>
    public static string Draft(string name, string edb)
    {
        var tax = CustomerRules.Edb(edb);
        return name.Trim() + (tax.Length > 0 ? $"\nЕДБ: MK{tax}" : string.Empty);
    }

    /// <summary>Why the header cannot be saved; null when it can.</summary>
    public static string? Problem(string name, string edb, string header, string days)
    {
        if (name.Length == 0) return "Внесете го името на фирмата.";
        if (CustomerRules.Problem(name, edb, string.Empty, string.Empty, string.Empty, string.Empty) is { } problem) return problem;
        if (header.Length > 1000) return "Заглавието е предолго.";
        return int.TryParse(days, NumberStyles.None, CultureInfo.InvariantCulture, out var term) && term is >= 0 and <= 365
            ? null
            : "Рокот е број на денови, од 0 до 365.";
    }
}

/// <summary>The setup wizard's answer on unattended remote support.</summary>
public static class RemoteSupportSetup
{
    public static async Task SaveUnattendedAsync(IServiceProvider services, bool allow)
    {
        if (services.GetService<RemoteSupport>() is { } support) await support.SetAllowFromStratusAsync(allow, 0).ConfigureAwait(false);
        else await services.GetRequiredService<ISettingsStore>().SetAsync(RemoteSupportRules.UnattendedKey, allow ? "true" : "false").ConfigureAwait(false);
    }
}

/// <summary>The sold-out page's lists and the turn of a product off or on for today.</summary>
public static class SoldOutEditing
{
    public static async Task<IReadOnlyList<ProductInfo>> AllProductsAsync(IMasterDataStore masterData) =>
        (await HappyHourEditing.CatalogueAsync(masterData).ConfigureAwait(false)).Products;

    /// <summary>The products still on sale that match the search.</summary>
    public static IReadOnlyList<ProductInfo> StillOn(IReadOnlyList<ProductInfo> all, IReadOnlyCollection<long> off, string? search)
    {
        var needle = (search ?? string.Empty).Trim();
        return [.. all.Where(p => !off.Contains(p.Id) && (needle.Length == 0
            || p.Name.Contains(needle, StringComparison.CurrentCultureIgnoreCase) || p.Code.StartsWith(needle, StringComparison.OrdinalIgnoreCase)))];
    }

    public static IReadOnlyList<ProductInfo> TurnedOff(IReadOnlyList<ProductInfo> all, IReadOnlyCollection<long> off) =>
        [.. all.Where(p => off.Contains(p.Id))];

    public static string RowText(ProductInfo product) => $"{product.Code}  {product.Name}";

    /// <summary>Turns the product off (or back on) for today; the words for the toast.</summary>
    public static async Task<string> TurnAsync(SoldOut soldOut, IAuditLog? audit, UserInfo user, ProductInfo product, bool off)
    {
        await soldOut.SetAsync(product.Id, off, user.Id).ConfigureAwait(false);
        if (audit is not null)
            await audit.WriteAsync(off ? "product.sold_out" : "product.back_on", "product", product.Id.ToString(CultureInfo.InvariantCulture),
                user.Id, data: new { product.Name }).ConfigureAwait(false);
        return off ? $"{product.Name}: распродадено за денес." : $"{product.Name}: пак се продава.";
    }
}

/// <summary>The service page's values: what the table bill prints, how long a table waits for it, and the shift's and floor's switches.</summary>
public sealed record ServiceSettingsValues(string WifiName, string WifiPassword, string ReviewUrl, int WaitMinutes, bool CashCount,
    bool RatingQr, bool ShowTakings, bool ShowHeat)
{
    public static async Task<ServiceSettingsValues> LoadAsync(ISettingsStore settings)
    {
        async Task<string> Read(string key) => await settings.GetAsync(key).ConfigureAwait(false) ?? string.Empty;
        return new ServiceSettingsValues(await Read(ServiceSettingKeys.WifiName).ConfigureAwait(false),
            await Read(ServiceSettingKeys.WifiPassword).ConfigureAwait(false), await Read(ServiceSettingKeys.ReviewUrl).ConfigureAwait(false),
            int.TryParse(await Read(ServiceSettingKeys.BillWaitMinutes).ConfigureAwait(false), out var wait) && wait >= 0 ? wait : 20,
            await settings.GetBoolAsync(ServiceSettingKeys.ShiftCashCount).ConfigureAwait(false),
            await settings.GetBoolAsync(ServiceSettingKeys.RatingQr).ConfigureAwait(false),
            await settings.GetBoolAsync(ServiceSettingKeys.FloorShowTakings, true).ConfigureAwait(false),
            await settings.GetBoolAsync(ServiceSettingKeys.FloorShowHeat, true).ConfigureAwait(false));
    }

    /// <summary>Checks and saves; false (and said why) when something is refused.</summary>
    public async Task<bool> SaveAsync(ISettingsStore settings, ITillDialogs dialogs, object owner)
    {
        var review = ReviewUrl.Trim();
        if (review.Length > 0 && (!Uri.TryCreate(review, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http")))
        {
            await dialogs.InformAsync(owner, "Адресата за оценка почнува со https://").ConfigureAwait(false);
            return false;
        }
        if (WaitMinutes is < 0 or > 600)
        {
            await dialogs.InformAsync(owner, "Чекањето на сметка е од 0 до 600 минути.").ConfigureAwait(false);
            return false;
        }
        await settings.SetAsync(ServiceSettingKeys.WifiName, WifiName.Trim()).ConfigureAwait(false);
        await settings.SetAsync(ServiceSettingKeys.WifiPassword, WifiPassword.Trim()).ConfigureAwait(false);
        await settings.SetAsync(ServiceSettingKeys.ReviewUrl, review).ConfigureAwait(false);
        await settings.SetAsync(ServiceSettingKeys.BillWaitMinutes, WaitMinutes.ToString(CultureInfo.InvariantCulture)).ConfigureAwait(false);
        await settings.SetAsync(ServiceSettingKeys.ShiftCashCount, CashCount ? "true" : "false").ConfigureAwait(false);
        await settings.SetAsync(ServiceSettingKeys.RatingQr, RatingQr ? "true" : "false").ConfigureAwait(false);
        await settings.SetAsync(ServiceSettingKeys.FloorShowTakings, ShowTakings ? "true" : "false").ConfigureAwait(false);
        await settings.SetAsync(ServiceSettingKeys.FloorShowHeat, ShowHeat ? "true" : "false").ConfigureAwait(false);
        return true;
    }

    /// <summary>Whether the table bill can go to a slip (POS) printer here.</summary>
    public static bool HasPosPrinter(ZalmeVex.Printing.SlipService? printing) => printing?.IsConfigured == true;

    public static string PrinterHint(ZalmeVex.Printing.SlipService? printing) => HasPosPrinter(printing)
        ? $"Сметката за маса се печати на {printing!.PrinterName}."
        : "Нема POS печатач: сметката за маса не се печати. Печатачот се поставува во Администрација → Уреди.";
}
