namespace ZalmeVex.Core.Licensing;

/// <summary>What a till says, and shows, when the visitor pastes the wrong kind of code.</summary>
public static class ActivationCode
{
    /// <summary>Every Stratus key of this product starts with this; a licence never does.</summary>
    public const string StratusKeyPrefix = "nsoxygen";

    /// <summary>The prefix every classic zalmeVex Stratus key had.</summary>
    public const string OldZalmeVexKeyPrefix = "nsdocpos";

    /// <summary>Which kind of code was pasted; surrounding whitespace does not count.</summary>
    public static ActivationCodeKind Of(string? text)
    {
        // A null or all-whitespace paste ends as Unknown, since it matches no prefix.
        string value = (text ?? string.Empty).Trim();

        // The licence prefix is checked first and case-sensitively, so "nsl1." is not a licence.
        if (value.StartsWith("NSL1.", StringComparison.Ordinal))
            return ActivationCodeKind.Licence;

        // The length floor keeps a bare or cut-short prefix from passing as a key; exactly 40
        // characters is still Unknown.
        if (value.Length > 40 && value.StartsWith(StratusKeyPrefix, StringComparison.Ordinal))
            return ActivationCodeKind.StratusKey;

        // Anything matching no rule, including a lower- or mixed-case licence, falls through to
        // Unknown.
        return value.Length > 40 && value.StartsWith(OldZalmeVexKeyPrefix, StringComparison.Ordinal)
            ? ActivationCodeKind.OldZalmeVexKey
            : ActivationCodeKind.Unknown;
    }

    /// <summary>The licence box was given a Stratus key instead of a licence.</summary>
    public const string StratusKeyInLicence =
        "Ова е клуч за поврзување со Stratus, не лиценца.\n\n" +
        "Лиценцата е само за каса без Stratus; каса поврзана со Stratus ја добива лиценцата сама.\n\n" +
        "Да се поврзе касата со Stratus со овој клуч?";

    /// <summary>A till connects to Stratus; the licence is fetched there, never typed.</summary>
    public const string LicenceInStratus =
        "Ова е лиценца, не клуч за Stratus.\n\n" +
        "Лиценцата се внесува во Администрација → „Лиценца“, и само на каса без Stratus. " +
        "Клучот за Stratus го има во Stratus → Продавница → Продажни места и почнува со „nsoxygen“.";

    /// <summary>
    /// The classic zalmeVex key. Refused, and the sentence says where to get a new one.
    /// </summary>
    public const string OldZalmeVexKey =
        "Овој клуч е за продажно место на стариот zalmeVex (почнува со „nsdocpos“) и Stratus не го прифаќа за nsOxygen.\n\n" +
        "Во Stratus → Продавница → Продажни места направете продажно место за nsOxygen и земете го неговиот клуч.";
}
