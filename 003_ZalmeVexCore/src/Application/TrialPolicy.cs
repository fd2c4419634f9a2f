namespace ZalmeVex.Core.Application;

/// <summary>
/// What the free till allows: how many products it sells, after how many bills it reminds about
/// buying, and the reminder's words. Stratus may send other values; they are clamped.
/// </summary>
public sealed record TrialPolicy(int ProductLimit, int BillsBeforeNag, string NagText)
{
    private const int MaxNagLength = 300;

    public static TrialPolicy Default { get; } = new(50, 20,
        "Ова е бесплатна верзија на касата. За повеќе артикли, каси и телефони потребна е лиценца.");

    /// <summary>Missing values take the default; the rest are held to sane ranges.</summary>
    public static TrialPolicy Clamp(int? productLimit, int? billsBeforeNag, string? nagText) => new(
        Math.Clamp(productLimit ?? Default.ProductLimit, 1, 10_000),
        Math.Clamp(billsBeforeNag ?? Default.BillsBeforeNag, 1, 10_000),
        string.IsNullOrWhiteSpace(nagText)
            ? Default.NagText
            : nagText.Trim() is var text && text.Length > MaxNagLength ? text[..MaxNagLength] : nagText.Trim());
}
