namespace ZalmeVex.Core.Domain;

/// <summary>
/// Округление суммы к оплате наличными: до целых денег, когда отметка стоит (по умолчанию),
/// иначе — до копейки.
/// </summary>
public sealed class CashRounding
{
    /// <summary>
    /// Volatile, so a settings change made on one thread is seen by calculations on another.
    /// </summary>
    private volatile bool _wholeDenars;

    public CashRounding(bool wholeDenars = true)
    {
        _wholeDenars = wholeDenars;
    }

    /// <summary>true — округлять до целых денег, false — до копейки.</summary>
    public bool WholeDenars
    {
        get => _wholeDenars;
        set => _wholeDenars = value;
    }

    /// <summary>Сумма к оплате наличными с учётом текущего выбора.</summary>
    public Money ToCash(Money exact) => ToCash(exact, WholeDenars);

    /// <summary>Округление без состояния — для расчётов, где выбор настройки уже сделан.</summary>
    public static Money ToCash(Money exact, bool wholeDenars) =>
        wholeDenars ? FiscalRounding.ToWholeDenars(exact) : exact;

    /// <summary>
    /// Хранимое значение настройки: «0», «false» и «False» — до копейки,
    /// всё остальное, в том числе отсутствие значения, — до целых денег.
    /// </summary>
    public static bool Parse(string? stored) =>
        stored is null || stored.Trim() is not ("0" or "false" or "False");
}
