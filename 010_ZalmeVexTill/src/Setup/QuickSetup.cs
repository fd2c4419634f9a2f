/*
 * Checks and collects what the quick-setup pages gather, then turns it into records. The wizard
 * builds one QuickSetupPlan through PlanFor, and the QuickSetup checks change it as the user
 * types: each returns a message to show, or null when the input was taken. FinishAsync then writes
 * the plan through the staff, catalog and table stores. It runs in this order: the administrator,
 * the users, the groups, the ticked products, then rooms with tables. Problems found while writing
 * are gathered into a list rather than stopping the run, and ProblemsText joins them into one
 * message.
 */
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Till;

/// <summary>A user the quick setup makes (or the administrator it renames).</summary>
public sealed record QuickUser(string Name, string Pin, bool Supervisor);

/// <summary>A room of the quick setup and how many tables it gets.</summary>
public sealed record QuickRoom(string Name, int Tables);

/// <summary>A sample product the quick setup offers: its group, VAT group and price with VAT.</summary>
public sealed record QuickSample(string Name, string Group, VatGroup Vat, decimal Price);

/// <summary>What the setup wizard's quick-setup pages gathered, made real by <see cref="SetupWizardSteps.FinishAsync"/>.</summary>
public sealed class QuickSetupPlan(bool retail, bool free, IReadOnlyList<QuickSample> samples)
{
    public bool Retail => retail;
    public bool Free { get; set; } = free;
    public QuickUser Administrator { get; set; } = new("Администратор", string.Empty, true);
    public List<QuickUser> Users { get; } = [];
    /// <summary>
    /// Starts with each sample group once, in first-seen order; AddGroup appends the user's own
    /// groups after them.
    /// </summary>
    public List<string> Groups { get; } = [.. samples.Select(s => s.Group).Distinct()];
    public IReadOnlyList<QuickSample> Samples => samples;
    public HashSet<string> Ticked { get; } = [];
    /// <summary>
    /// Prices the user changed, keyed by sample name; a missing key means the sample's own price
    /// (see PriceOf).
    /// </summary>
    public Dictionary<string, decimal> Prices { get; } = [];
    /// <summary>
    /// A restaurant starts with one room of 10 tables; a shop has none, and RoomsProblem skips the
    /// check for it.
    /// </summary>
    public List<QuickRoom> Rooms { get; } = retail ? [] : [new QuickRoom("Сала", 10)];
}

/// <summary>The quick-setup pages' checks; the wizard shows and asks.</summary>
public static class QuickSetup
{
    public const int MostTables = 99;

    /// <summary>
    /// The administrator's name is only tested for blank and is not trimmed here; the PIN is
    /// trimmed, must be four ASCII digits, must not be 0000, and must not match any user already
    /// added.
    /// </summary>
    public static string? AdministratorProblem(QuickSetupPlan plan, string? name, string? pin)
    {
        pin = pin?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(name)) return "Внесете име на администраторот.";
        if (PinProblem(pin) is { } bad) return bad;
        if (pin == "0000") return "ПИН 0000 е во упатството: изберете друг за администраторот.";
        return plan.Users.Any(u => u.Pin == pin) ? "Овој ПИН го има друг корисник." : null;
    }

    private static string? PinProblem(string pin) =>
        pin.Length == 4 && pin.All(char.IsAsciiDigit) ? null : "ПИН-от има 4 цифри.";

    public static string? AddUser(QuickSetupPlan plan, string? name, string? pin, bool supervisor)
    {
        name = name?.Trim() ?? string.Empty;
        pin = pin?.Trim() ?? string.Empty;
        if (name.Length == 0) return "Внесете име на корисникот.";
        if (PinProblem(pin) is { } bad) return bad;
        // Administrator.Pin starts empty, but PinProblem has already required four digits, so an
        // unset administrator PIN never matches here.
        if (pin == plan.Administrator.Pin || plan.Users.Any(u => u.Pin == pin)) return "Овој ПИН веќе го има друг корисник.";
        // The comparison ignores case under the current culture, so "Ана" and "АНА" count as the
        // same user.
        if (plan.Users.Any(u => string.Equals(u.Name, name, StringComparison.CurrentCultureIgnoreCase))) return $"{name} е веќе додаден.";
        plan.Users.Add(new QuickUser(name, pin, supervisor));
        return null;
    }

    /// <summary>A user typed but not added: added now; nothing typed is no problem.</summary>
    public static string? AddPending(QuickSetupPlan plan, string? name, string? pin, bool supervisor) =>
        string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(pin) ? null : AddUser(plan, name, pin, supervisor);

    public static string UserLine(QuickUser user) => $"{user.Name} · ПИН {user.Pin}" + (user.Supervisor ? " · супервизор" : string.Empty);

    public static string? AddGroup(QuickSetupPlan plan, string? name)
    {
        name = name?.Trim() ?? string.Empty;
        if (name.Length == 0) return "Внесете име на групата.";
        if (plan.Groups.Contains(name, StringComparer.CurrentCultureIgnoreCase)) return $"Групата {name} веќе ја има.";
        plan.Groups.Add(name);
        return null;
    }

    /// <summary>
    /// For example, a sample priced 80 with Prices["Еспресо"] = 95 yields 95; without that key it
    /// yields 80.
    /// </summary>
    public static decimal PriceOf(QuickSetupPlan plan, QuickSample sample) => plan.Prices.GetValueOrDefault(sample.Name, sample.Price);

    /// <summary>
    /// Invariant culture with "0.##": 80m shows as "80" and 12.5m as "12.5", whatever the machine's
    /// locale.
    /// </summary>
    public static string PriceText(decimal price) => price.ToString("0.##", CultureInfo.InvariantCulture);

    public static string? SetPrice(QuickSetupPlan plan, string name, string? text)
    {
        // A negative result from ReadPrice is refused and leaves the old price in place.
        var price = ProductsEditing.ReadPrice(text);
        if (price < 0) return $"Цената за {name} не е во ред.";
        plan.Prices[name] = price;
        return null;
    }

    public static string? Tick(QuickSetupPlan plan, string name, bool on)
    {
        if (!on)
        {
            plan.Ticked.Remove(name);
            return null;
        }
        // With the free limit reached, ticking one more is refused, while unticking is always
        // allowed.
        if (plan.Free && plan.Ticked.Count >= TrialPolicy.Default.ProductLimit)
            return $"Бесплатната верзија има до {TrialPolicy.Default.ProductLimit} артикли.";
        plan.Ticked.Add(name);
        return null;
    }

    public static string TickedText(QuickSetupPlan plan) =>
        $"Означени: {plan.Ticked.Count}" + (plan.Free ? $" од најмногу {TrialPolicy.Default.ProductLimit}" : string.Empty);

    /// <summary>
    /// Tick stops at the limit, but PlanFor keeps Ticked when only Free changes. A plan ticked
    /// while not free can therefore exceed the limit, and that is caught here with &gt; rather than
    /// &gt;=.
    /// </summary>
    public static string? ProductsProblem(QuickSetupPlan plan) =>
        plan.Free && plan.Ticked.Count > TrialPolicy.Default.ProductLimit
            ? $"Бесплатната верзија има до {TrialPolicy.Default.ProductLimit} артикли."
            : null;

    /// <summary>
    /// Names the room after the current count. If an earlier room was renamed, this can repeat a
    /// name, which RoomsProblem then reports.
    /// </summary>
    public static void AddRoom(QuickSetupPlan plan) => plan.Rooms.Add(new QuickRoom($"Сала {plan.Rooms.Count + 1}", 4));

    public static int ClampTables(int tables) => Math.Clamp(tables, 1, MostTables);

    public static string TablesText(int tables) => tables == 1 ? "1 маса" : $"{tables} маси";

    public static string? RoomsProblem(QuickSetupPlan plan)
    {
        if (plan.Retail) return null;
        if (plan.Rooms.Count == 0) return "Потребна е барем една сала.";
        if (plan.Rooms.Any(r => string.IsNullOrWhiteSpace(r.Name))) return "Секоја сала има име.";
        // Names are trimmed and compared case-insensitively, so "Сала" and " сала " count as a
        // duplicate.
        return plan.Rooms.Select(r => r.Name.Trim()).Distinct(StringComparer.CurrentCultureIgnoreCase).Count() < plan.Rooms.Count
            ? "Две сали не можат да имаат исто име."
            : null;
    }
}

public static partial class SetupWizardSteps
{
    private static readonly QuickSample[] RestaurantSamples =
    [
        new("Еспресо", "Топли пијалоци", VatGroup.A, 80), new("Макијато", "Топли пијалоци", VatGroup.A, 90),
        new("Чај", "Топли пијалоци", VatGroup.A, 80), new("Вода 0,5", "Безалкохолни", VatGroup.A, 70),
        new("Кока-кола", "Безалкохолни", VatGroup.A, 120), new("Цеден сок", "Безалкохолни", VatGroup.A, 150),
        new("Пиво 0,5", "Алкохолни", VatGroup.A, 150), new("Вино 0,1", "Алкохолни", VatGroup.A, 120),
        new("Ракија", "Алкохолни", VatGroup.A, 100), new("Пица", "Храна", VatGroup.B, 350),
        new("Салата", "Храна", VatGroup.B, 200), new("Палачинка", "Храна", VatGroup.B, 150),
    ];

    private static readonly QuickSample[] ShopSamples =
    [
        new("Леб", "Пекара", VatGroup.B, 45), new("Кифла", "Пекара", VatGroup.B, 25), new("Млеко 1л", "Млечни", VatGroup.B, 75),
        new("Јогурт", "Млечни", VatGroup.B, 55), new("Вода 1,5л", "Пијалоци", VatGroup.A, 45), new("Сок 1л", "Пијалоци", VatGroup.A, 110),
        new("Чоколадо", "Слатки", VatGroup.A, 90), new("Кеси", "Друго", VatGroup.A, 5),
    ];

    /// <summary>The plan of the pages: kept while the shop or restaurant choice stays, made anew when it changes.</summary>
    public static QuickSetupPlan PlanFor(QuickSetupPlan? plan, bool retail, bool free)
    {
        // Only the shop/restaurant switch throws the plan away; toggling Free keeps users, ticks,
        // prices and rooms.
        if (plan is not null && plan.Retail == retail)
        {
            plan.Free = free;
            return plan;
        }
        // The sample arrays are shared, but the plan only reads them; edited prices go to Prices.
        return new QuickSetupPlan(retail, free, retail ? ShopSamples : RestaurantSamples);
    }

    /// <summary>
    /// Makes the plan real (the administrator's name and PIN, the users, the groups and ticked
    /// products, the rooms with their numbered tables); what could not be made comes back as
    /// problems. A second till brings no plan.
    /// </summary>
    public static async Task<IReadOnlyList<string>> FinishAsync(IServiceProvider services, QuickSetupPlan? plan)
    {
        var problems = new List<string>();
        // A second till brings no plan; its own device settings say it was set up.
        if (plan is null) return problems;
        // The done flag is written before any record is made, so it stays set even when later
        // steps add problems.
        await services.GetRequiredService<ISettingsStore>().SetAsync(DoneKey, "1").ConfigureAwait(false);
        var staff = services.GetRequiredService<IStaffEditor>();
        // Renames only a local supervisor still carrying PIN 0000, and only when the plan has an
        // administrator PIN. The existing discount limit is carried over into the new draft.
        var admin = (await staff.ListAsync().ConfigureAwait(false)).FirstOrDefault(u => u.IsLocal && u.IsSupervisor && u.Pin == "0000");
        if (admin is not null && plan.Administrator.Pin.Length > 0)
            await staff.UpdateAsync(admin.Id, new StaffDraft(plan.Administrator.Name, plan.Administrator.Pin, true, true) { DiscountLimit = admin.DiscountLimit })
                .ConfigureAwait(false);
        foreach (var user in plan.Users)
        {
            // A PIN taken in the database is reported and that user skipped; the others are still
            // created.
            if (await staff.PinTakenAsync(user.Pin).ConfigureAwait(false)) problems.Add($"{user.Name}: ПИН-от е зафатен.");
            else await staff.CreateAsync(new StaffDraft(user.Name, user.Pin, user.Supervisor, user.Supervisor)).ConfigureAwait(false);
        }

        var catalog = services.GetRequiredService<ICatalogEditor>();
        // Case-insensitive, like AddGroup, so a sample whose group differs only in case reuses the
        // created group.
        var groups = new Dictionary<string, long>(StringComparer.CurrentCultureIgnoreCase);
        foreach (var group in plan.Groups) groups[group] = await catalog.CreateGroupAsync(group).ConfigureAwait(false);
        // Product codes start at 101 and skip taken codes. After 101 is created, the next sample
        // finds it taken and moves to 102. If creation throws, the code stays free and is tried
        // again for the next sample.
        var code = 101;
        foreach (var sample in plan.Samples.Where(s => plan.Ticked.Contains(s.Name)))
        {
            if (!groups.TryGetValue(sample.Group, out var groupId))
                groups[sample.Group] = groupId = await catalog.CreateGroupAsync(sample.Group).ConfigureAwait(false);
            while (await catalog.CodeTakenAsync(code.ToString(CultureInfo.InvariantCulture)).ConfigureAwait(false)) code++;
            try
            {
                // VAT group A gets 18 %, B gets 5 %, any other group 0 %; every product is sold by
                // the piece ("ком").
                await catalog.CreateProductAsync(new CatalogDraft(code.ToString(CultureInfo.InvariantCulture), sample.Name, sample.Name, groupId,
                    "ком", Money.FromDecimal(QuickSetup.PriceOf(plan, sample)), sample.Vat,
                    Percent.FromDecimal(sample.Vat == VatGroup.A ? 18 : sample.Vat == VatGroup.B ? 5 : 0), false)).ConfigureAwait(false);
            }
            catch (InvalidOperationException ex)
            {
                problems.Add($"{sample.Name}: {ex.Message}");
            }
        }

        if (!plan.Retail)
        {
            var tables = services.GetRequiredService<ITableConfigStore>();
            // Table numbers run on across rooms and skip names already taken. Rooms of 10 and 4
            // tables on an empty floor get tables 1–10 and 11–14.
            var number = 1;
            foreach (var room in plan.Rooms)
            {
                var section = await tables.CreateSectionAsync(room.Name.Trim()).ConfigureAwait(false);
                // The count is clamped again here, so a room of 0 still gets 1 table and 150
                // becomes 99.
                for (var i = 0; i < QuickSetup.ClampTables(room.Tables); i++)
                {
                    while (await tables.NameIsTakenAsync(number.ToString(CultureInfo.InvariantCulture)).ConfigureAwait(false)) number++;
                    await tables.CreateAsync(section.Id, (number++).ToString(CultureInfo.InvariantCulture), false).ConfigureAwait(false);
                }
            }
            // Raised only when a FloorSignal is registered, so open floor views pick up the new
            // tables.
            services.GetService<FloorSignal>()?.Raise();
        }
        return problems;
    }

    /// <summary>The problems of the finish in one message; null when there were none.</summary>
    public static string? ProblemsText(IReadOnlyList<string> problems) =>
        problems.Count == 0 ? null : "Касата е подготвена, но ова не се внесе:\n" + string.Join("\n", problems);
}
