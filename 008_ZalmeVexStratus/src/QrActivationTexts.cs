namespace ZalmeVex.Stratus;

/// <summary>The texts the activation dialogs show verbatim.</summary>
public static class QrActivationTexts
{
    /// <summary>Shown when Stratus cannot be reached at all.</summary>
    public const string NoAnswer = "Касата не може да стигне до Stratus. Проверете дали има интернет, па обидете се пак.";

    /// <summary>Shown when automatic activation is not possible right now.</summary>
    public const string Refused = "Автоматското активирање сега не е можно. Обидете се пак за неколку минути.";
}
