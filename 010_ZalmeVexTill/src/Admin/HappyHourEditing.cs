using System.Globalization;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Till;

/// <summary>
/// The happy-hour page's checks and work: the till's own rules, saved and deleted with an audit
/// line and taken up by <see cref="HappyHour"/> at once; rules Stratus or the ERP sends are only shown.
/// </summary>
public sealed class HappyHourEditing(IPriceRuleStore store, HappyHour happyHour, IAuditLog audit, ISettingsStore? settings,
    BackendSelection? backend)
{
    /// <summary>Who owns the rules once Stratus or the ERP took them over ("stratus" or "erp").</summary>
    public const string OwnerKey = "priceRules.owner";

    public static PriceRule NewRule() =>
        new(Guid.Empty, string.Empty, Percent.FromDecimal(10), RuleDays.Every, new TimeOnly(16, 0), new TimeOnly(18, 0), true, [], []);

    /// <summary>Why the page may not edit the rules, in the words it shows; null when the till owns them.</summary>
    public async Task<string?> OwnerTextAsync()
    {
        var owner = settings is null ? null : await settings.GetAsync(OwnerKey).ConfigureAwait(false);
        if (string.Equals(owner, "erp", StringComparison.OrdinalIgnoreCase) || backend?.IsErp == true)
            return "Среќниот час го уредува надворешниот систем (ERP). Касата ги добива правилата сама.";
        if (string.Equals(owner, "stratus", StringComparison.OrdinalIgnoreCase))
            return "Среќниот час се уредува во Stratus. Касата ги добива правилата сама.";
        return null;
    }

    public Task<IReadOnlyList<PriceRule>> RulesAsync() => store.GetAllAsync();

    public bool IsOnNow(PriceRule rule) => happyHour.IsOnNow(rule);

    public static string RowText(PriceRule rule, bool onNow) =>
        $"{rule.Name} — {(rule.Percent.Hundredths / 100m).ToString("0.##", CultureInfo.InvariantCulture)}%, {DaysText(rule.Days)} "
        + $"{rule.From:HH\\:mm}–{rule.To:HH\\:mm}" + (rule.IsActive ? onNow ? " · сега важи" : string.Empty : " · исклучено");

    private static string DaysText(RuleDays days) => days switch
    {
        RuleDays.Every => "секој ден",
        RuleDays.Monday | RuleDays.Tuesday | RuleDays.Wednesday | RuleDays.Thursday | RuleDays.Friday => "работни денови",
        RuleDays.Saturday | RuleDays.Sunday => "викенд",
        _ => string.Join(", ", new[] { "пон", "вто", "сре", "чет", "пет", "саб", "нед" }.Where((_, i) => ((int)days & (1 << i)) != 0)),
    };

    /// <summary>Why the rule cannot be saved; null when it can.</summary>
    public static string? WhyNot(string name, RuleDays days, TimeOnly from, TimeOnly to, int groups, int products) =>
        name.Trim().Length == 0 ? "Дајте му име на попустот."
        : days == RuleDays.None ? "Изберете барем еден ден."
        : from == to ? "Почетокот и крајот се исти: изберете часови."
        : groups + products == 0 ? "Изберете барем една група или артикл."
        : null;

    /// <summary>The groups and products a rule may name.</summary>
    public static async Task<(IReadOnlyList<ProductGroupInfo> Groups, IReadOnlyList<ProductInfo> Products)> CatalogueAsync(
        IMasterDataStore masterData)
    {
        var groups = await masterData.GetGroupsAsync().ConfigureAwait(false);
        var products = await masterData.SearchProductsAsync(string.Empty, 10_000).ConfigureAwait(false);
        return (groups, [.. products.DistinctBy(p => p.Id).OrderBy(p => p.Name, StringComparer.CurrentCulture)]);
    }

    public async Task SaveAsync(PriceRule rule, UserInfo user)
    {
        var saved = await store.SaveAsync(rule).ConfigureAwait(false);
        await audit.WriteAsync(rule.Id == Guid.Empty ? "price_rule.created" : "price_rule.changed", "price_rule", saved.Id.ToString(),
            user.Id, data: new { saved.Name, Percent = saved.Percent.Hundredths, saved.IsActive }).ConfigureAwait(false);
        await happyHour.LoadAsync().ConfigureAwait(false);
    }

    /// <summary>Deletes the rule once confirmed; true when it went.</summary>
    public async Task<bool> DeleteAsync(ITillDialogs dialogs, object owner, PriceRule rule, UserInfo user)
    {
        if (!await dialogs.AskAsync(owner, $"Да се избрише попустот „{rule.Name}“?", "Избриши", danger: true).ConfigureAwait(false))
            return false;
        await store.DeleteAsync(rule.Id).ConfigureAwait(false);
        await audit.WriteAsync("price_rule.deleted", "price_rule", rule.Id.ToString(), user.Id, data: new { rule.Name }).ConfigureAwait(false);
        await happyHour.LoadAsync().ConfigureAwait(false);
        return true;
    }
}
