using ZalmeVex.Core.Domain;

namespace ZalmeVex.Core.Application;

/// <summary>
/// What was picked for one line: the variant (a size, say), the extras, and a note for the
/// kitchen.
/// </summary>
public sealed record ModifierChoice(ModifierOption? Variant, IReadOnlyList<ModifierOption> Extras, string? Note = null)
{
    /// <summary>The price of one piece: the product's price with the variant's and the extras' deltas.</summary>
    public Money TotalOf(Money price) =>
        Extras.Aggregate(price + (Variant?.PriceDelta ?? Money.Zero), (sum, extra) => sum + extra.PriceDelta);

    /// <summary>
    /// Why the choice does not fit the groups, or null when it does: the variant must be an option
    /// of a variant group, and each extras group needs between its least and its most options.
    /// </summary>
    public static string? WhyNot(IReadOnlyList<ModifierGroup> groups, ModifierOption? variant, IReadOnlyList<ModifierOption> extras)
    {
        // All variant groups share the one variant: it must be an option of one of them.
        var variants = groups.Where(g => g.Kind == ModifierKind.Variant).ToList();
        if (variants.Count > 0 && (variant is null || !variants.Any(g => g.Options.Any(o => o.Id == variant.Id))))
            return $"Изберете {variants[0].Name.ToLowerInvariant()}.";
        foreach (var group in groups.Where(g => g.Kind != ModifierKind.Variant))
        {
            var chosen = extras.Count(e => group.Options.Any(o => o.Id == e.Id));
            if (chosen < group.MinChoices)
                return group.MinChoices == 1
                    ? $"Изберете од „{group.Name}“."
                    : $"Изберете барем {group.MinChoices} од „{group.Name}“.";
            if (group.MaxChoices > 0 && chosen > group.MaxChoices)
                return $"Најмногу {group.MaxChoices} од „{group.Name}“.";
        }
        return null;
    }
}
