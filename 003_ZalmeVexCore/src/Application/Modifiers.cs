using ZalmeVex.Core.Domain;

namespace ZalmeVex.Core.Application;

/// <summary>One choice of a modifier group; PriceDelta is added to the product's price.</summary>
public sealed record ModifierOption(long Id, string Name, Money PriceDelta, long? ProductId, int SortOrder)
{
    public bool IsPaid => PriceDelta.Minor != 0;
}

/// <summary>
/// A group of modifiers: a variant (exactly one) or extras (between MinChoices and MaxChoices; a
/// MaxChoices of 0 means no upper limit).
/// </summary>
public sealed record ModifierGroup(long Id, string Name, ModifierKind Kind, int MinChoices, int MaxChoices, int SortOrder,
    IReadOnlyList<ModifierOption> Options)
{
    /// <summary>Only one option may be chosen.</summary>
    public bool IsSingle => Kind == ModifierKind.Variant || MaxChoices == 1;

    /// <summary>At least one option must be chosen.</summary>
    public bool IsRequired => Kind == ModifierKind.Variant || MinChoices > 0;
}

/// <summary>Where a group applies: to a product group ("g") or to one product ("p").</summary>
public sealed record ModifierTarget(long GroupId, string Kind, long ObjectId);

/// <summary>One component of a combo product.</summary>
public sealed record ComboItem(long ProductId, long ComponentProductId, Quantity Quantity);

/// <summary>All modifier groups, where they apply, and the combos.</summary>
public sealed record ModifierSetup(IReadOnlyList<ModifierGroup> Groups, IReadOnlyList<ModifierTarget> Targets, IReadOnlyList<ComboItem> Combos)
{
    public static ModifierSetup None { get; } = new([], [], []);

    public bool IsEmpty => Groups.Count == 0 && Combos.Count == 0;

    /// <summary>The groups that apply to a product, directly or through its group, in sort order.</summary>
    public IReadOnlyList<ModifierGroup> For(long productId, long? groupId)
    {
        var ids = Targets
            .Where(t => (t.Kind == "p" && t.ObjectId == productId) || (t.Kind == "g" && groupId is { } g && t.ObjectId == g))
            .Select(t => t.GroupId)
            .ToHashSet();
        return Groups.Where(g => ids.Contains(g.Id)).OrderBy(g => g.SortOrder).ThenBy(g => g.Id).ToList();
    }

    /// <summary>The components of a combo product; empty when it is not one.</summary>
    public IReadOnlyList<ComboItem> ComboOf(long productId) => Combos.Where(c => c.ProductId == productId).ToList();
}
