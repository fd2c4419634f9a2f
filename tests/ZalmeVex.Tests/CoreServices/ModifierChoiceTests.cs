/*
 * Tests ModifierChoice against a size group with one variant and an extras group that accepts
 * exactly one of two options.
 */
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;

namespace ZalmeVex.Tests.CoreServices;

public class ModifierChoiceTests
{
    private static readonly ModifierOption Small = new(1, "Мала", new Money(-6000), null, 1);
    private static readonly ModifierOption Cheese = new(11, "Сирење", new Money(3000), null, 1);
    private static readonly ModifierOption Ham = new(12, "Шунка", new Money(4000), null, 2);

    private static readonly IReadOnlyList<ModifierGroup> Groups =
    [
        new(1, "Големина", ModifierKind.Variant, 1, 1, 1, [Small]),
        new(2, "Додатоци", ModifierKind.Extra, 1, 1, 2, [Cheese, Ham]),
    ];

    [Fact]
    public void A_choice_must_hold_the_variant_and_the_extras_within_their_bounds()
    {
        // A missing variant, no extra, and two extras are each refused with a reason. Small with
        // Ham passes.
        Assert.NotNull(ModifierChoice.WhyNot(Groups, null, [Cheese]));
        Assert.NotNull(ModifierChoice.WhyNot(Groups, Small, []));
        Assert.NotNull(ModifierChoice.WhyNot(Groups, Small, [Cheese, Ham]));
        Assert.Null(ModifierChoice.WhyNot(Groups, Small, [Ham]));
        // 450.00 − 60.00 + 30.00 + 40.00 = 460.00. TotalOf sums even a choice that WhyNot refuses.
        Assert.Equal(new Money(46000), new ModifierChoice(Small, [Cheese, Ham]).TotalOf(new Money(45000)));
    }
}
