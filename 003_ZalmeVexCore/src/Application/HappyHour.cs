using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Core.Application;

/// <summary>
/// Happy hour — a discount that switches on at a time of day and switches itself
/// off again.
///
/// A rule says: these <b>days</b>, <b>from</b> this <b>time</b> <b>to</b> this, these
/// <b>groups</b> and/or <b>articles</b> get this <b>percent</b>. Each rule has its own
/// window; a second window is a second rule.
/// </summary>
public sealed record PriceRule(Guid Id, string Name, Percent Percent, RuleDays Days, TimeOnly From, TimeOnly To, bool IsActive, IReadOnlyList<long> GroupIds, IReadOnlyList<long> ProductIds)
{
    /// <summary>Does this rule speak to <paramref name="product"/> — its own line, or its group's?</summary>
    public bool Covers(ProductInfo product) => ProductIds.Contains(product.Id) || (product.GroupId is { } g && GroupIds.Contains(g));

    /// <summary>Is it on at this moment? Off is off — the rule is kept, the discount is not given.</summary>
    public bool IsOnAt(DateTime moment)
    {
        // A zero percent counts as off, so it can never be chosen over a rule that gives nothing.
        if (!IsActive || Percent.IsZero) return false;

        var time = TimeOnly.FromDateTime(moment);

        // When From equals To the window wraps and covers the whole day: every time is at or after
        // From, or before To on the next day.
        if (From < To)
            return time >= From && time < To && RunsOn(moment.DayOfWeek);

        // Wraps midnight: 22:00 → 06:00. The part before midnight is this evening's;
        // the part after it is yesterday's evening carried over.
        if (time >= From && RunsOn(moment.DayOfWeek)) return true;
        // After midnight the window belongs to the day it opened on, so 01:00 on Saturday counts
        // under a rule for Friday evening 22:00 to 06:00.
        if (time < To && RunsOn(moment.AddDays(-1).DayOfWeek)) return true;
        return false;
    }

    private bool RunsOn(DayOfWeek day) => (Days & DayFlag(day)) != 0;

    /// <summary>
    /// Any value outside Monday to Saturday maps to Sunday, so the switch never throws.
    /// </summary>
    public static RuleDays DayFlag(DayOfWeek day) => day switch
    {
        DayOfWeek.Monday => RuleDays.Monday,
        DayOfWeek.Tuesday => RuleDays.Tuesday,
        DayOfWeek.Wednesday => RuleDays.Wednesday,
        DayOfWeek.Thursday => RuleDays.Thursday,
        DayOfWeek.Friday => RuleDays.Friday,
        DayOfWeek.Saturday => RuleDays.Saturday,
        _ => RuleDays.Sunday,
    };
}

/// <summary>
/// Holds the rules, and answers one question — "given this product and the time now,
/// what is its price?" — which is every line's price.
/// </summary>
public sealed class HappyHour
{
    private readonly IPriceRuleStore _store;
    private readonly IClock _clock;

    /// <summary>
    /// Whether happy hour is allowed at all; when it answers no, no rule applies.
    /// </summary>
    public Func<bool>? Allowed { get; set; }

    /// <summary>
    /// The whole list is swapped in one assignment, so a reader sees either the old rules or the
    /// new ones, never a mix.
    /// </summary>
    private volatile IReadOnlyList<PriceRule> _rules = [];

    public HappyHour(IPriceRuleStore store, IClock clock)
    {
        _store = store;
        _clock = clock;
    }

    public IReadOnlyList<PriceRule> Rules => _rules;

    /// <summary>
    /// Until this completes the list is empty, and every product gets its plain price.
    /// </summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default) => _rules = await _store.GetAllAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// The rule that applies to <paramref name="product"/> right now — or <see langword="null"/>.
    ///
    /// A product that no rule covers, by itself or by its group, gets <b>no</b> rule.
    /// </summary>
    public PriceRule? For(ProductInfo product) => For(product, _clock.Now);

    public PriceRule? For(ProductInfo product, DateTime moment)
    {
        // Only an explicit false blocks rules; with no delegate set, happy hour is allowed.
        if (Allowed?.Invoke() == false) return null;

        // Unloaded → empty. Of the rules that are on, the largest percent wins.
        return _rules.Where(r => r.Covers(product) && r.IsOnAt(moment)).MaxBy(r => r.Percent.Hundredths);
    }

    /// <summary>Is this particular rule on right now?</summary>
    public bool IsOnNow(PriceRule? rule) => rule?.IsOnAt(_clock.Now) ?? false;

    /// <summary>What this product costs right now — the rule applied, or the price itself.</summary>
    public Money PriceNow(ProductInfo product) => For(product) is { } rule ? LinePricing.UnitPriceAfterDiscount(product.Price, rule.Percent) : product.Price;
}
