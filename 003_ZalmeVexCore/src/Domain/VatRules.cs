namespace ZalmeVex.Core.Domain;

public sealed record VatRate(VatGroup Group, Percent Rate);

public static class VatGroups
{
    /// <summary>
    /// Each group maps to one fixed byte. An undefined enum value throws instead of producing a
    /// byte.
    /// </summary>
    public static byte FiscalByte(this VatGroup group) => group switch
    {
        VatGroup.A => 0xC0,
        VatGroup.B => 0xC1,
        VatGroup.V => 0xC2,
        VatGroup.G => 0xC3,
        _ => throw new ArgumentOutOfRangeException(nameof(group), group, "Unknown VAT group"),
    };

    /// <summary>
    /// The returned letters are Cyrillic, not the Latin enum names.
    /// </summary>
    public static string Letter(this VatGroup group) => group switch
    {
        VatGroup.A => "А",
        VatGroup.B => "Б",
        VatGroup.V => "В",
        VatGroup.G => "Г",
        _ => throw new ArgumentOutOfRangeException(nameof(group), group, "Unknown VAT group"),
    };
}

/// <summary>
/// Ставки НДС. Набор и привязка групп к ставкам — настройка точки.
/// </summary>
public sealed class VatRules
{
    private readonly IReadOnlyList<VatRate> _rates;

    public VatRules(bool isVatPayer, IReadOnlyList<VatRate> rates)
    {
        IsVatPayer = isVatPayer;
        // A null list throws at once. An empty list is allowed, but then every payer's rate lookup
        // in GroupFor throws.
        _rates = rates ?? throw new ArgumentNullException(nameof(rates));
    }

    public bool IsVatPayer { get; }
    public IReadOnlyList<VatRate> Rates => _rates;

    /// <summary>
    /// Группа НДС для ставки товара. Не плательщик — всегда Г.
    /// У плательщика ставка ищется среди групп, кроме Г; не найдена — отказ продавать.
    /// </summary>
    public VatGroup GroupFor(Percent productVatRate)
    {
        if (!IsVatPayer)
        {
            return VatGroup.G;
        }

        // The first matching entry wins when two groups share a rate.
        foreach (var rate in _rates)
        {
            if (rate.Group != VatGroup.G && rate.Rate == productVatRate)
            {
                return rate.Group;
            }
        }

        // The sale must be refused here, because no fallback group is chosen.
        throw new VatGroupNotFoundException(productVatRate);
    }

    public Percent RateFor(VatGroup group)
    {
        // The first entry for the group wins, and a configured G is returned as given.
        foreach (var rate in _rates)
        {
            if (rate.Group == group)
            {
                return rate.Rate;
            }
        }

        // «Без НДС» — ставка по определению нулевая, её настраивать незачем.
        if (group != VatGroup.G)
        {
            throw new VatGroupNotFoundException(group);
        }

        return Percent.Zero;
    }

    /// <summary>
    /// Допустима ли группа: у плательщика НДС — любая, кроме Г; у не плательщика — только Г.
    /// </summary>
    public bool IsAllowed(VatGroup group) => IsVatPayer ? group != VatGroup.G : group == VatGroup.G;
}

/// <summary>
/// Нет группы НДС с нужной ставкой или ставки для группы.
/// </summary>
public sealed class VatGroupNotFoundException : Exception
{
    public VatGroupNotFoundException(Percent rate)
        : base($"No VAT group is configured for the rate {rate.ToWire()}%.")
    {
    }

    public VatGroupNotFoundException(VatGroup group)
        : base($"No rate is configured for VAT group {group.Letter()}.")
    {
    }
}
