using System.Globalization;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;

namespace ZalmeVex.Till;

/// <summary>
/// The payment dialog's sums: what is collected in cash (rounded to whole denars where the till
/// says so), the change, the quick banknotes and the answer the dialog closes with.
/// </summary>
public static class PaymentRules
{
    /// <summary>The banknotes offered as quick keys.</summary>
    private static readonly int[] Notes = [100, 200, 500, 1000, 2000, 5000];

    /// <summary>What is collected in cash for <paramref name="amount"/>.</summary>
    public static decimal ToCollect(decimal amount, bool wholeDenars) =>
        CashRounding.ToCash(Money.FromDecimal(amount), wholeDenars).Amount;

    /// <summary>
    /// The change for <paramref name="received"/>: only cash gives change, and none when less
    /// than the sum to collect was handed over.
    /// </summary>
    public static decimal Change(PaymentType type, decimal due, decimal received, bool wholeDenars)
    {
        if (type != PaymentType.Cash) return 0m;
        var change = received - ToCollect(due, wholeDenars);
        return change > 0 ? change : 0m;
    }

    /// <summary>Up to three banknotes above the sum, the smallest first.</summary>
    public static IReadOnlyList<decimal> QuickNotes(decimal collect) =>
        Notes.Where(note => note > collect).Take(3).Select(note => (decimal)note).ToList();

    /// <summary>The way of paying the dialog opens on: the one asked for, else cash.</summary>
    public static PaymentType StartType(PaymentType? startWith, bool invoiceAllowed) =>
        startWith is PaymentType.Invoice && !invoiceAllowed ? PaymentType.Cash : startWith ?? PaymentType.Cash;

    /// <summary>Reads a typed amount; a comma or a dot is the decimal mark.</summary>
    public static bool TryParse(string? text, out decimal value)
    {
        value = 0m;
        if (string.IsNullOrWhiteSpace(text)) return false;
        return decimal.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value)
            && value >= 0;
    }

    /// <summary>
    /// One payment of the whole bill. Cash with nothing typed is the exact sum; cash typed below
    /// the sum is refused. Card and invoice take the exact amount.
    /// </summary>
    public static PaymentAnswer? Compose(PaymentType type, decimal amount, string typed, bool fiscal, bool wholeDenars,
        out string failure)
    {
        failure = string.Empty;
        if (type != PaymentType.Cash)
            return new PaymentAnswer([new Payment(type, Money.FromDecimal(amount), Money.Zero, Money.Zero)], fiscal);
        if (CashPart(amount, typed, wholeDenars, out failure) is not { } cash) return null;
        return new PaymentAnswer([cash], fiscal);
    }

    /// <summary>A card part and the rest in cash.</summary>
    public static PaymentAnswer? ComposeSplit(decimal amount, decimal cardPart, string typed, bool fiscal, bool wholeDenars,
        out string failure)
    {
        failure = string.Empty;
        if (cardPart <= 0 || cardPart >= amount)
        {
            failure = "Делот со картичка мора да е помал од сметката.";
            return null;
        }
        if (CashPart(amount - cardPart, typed, wholeDenars, out failure) is not { } cash) return null;
        return new PaymentAnswer([new Payment(PaymentType.Card, Money.FromDecimal(cardPart), Money.Zero, Money.Zero), cash], fiscal);
    }

    /// <summary>The cash payment of <paramref name="due"/> with what was handed over and the change.</summary>
    private static Payment? CashPart(decimal due, string typed, bool wholeDenars, out string failure)
    {
        failure = string.Empty;
        var collect = ToCollect(due, wholeDenars);
        decimal received;
        if (string.IsNullOrWhiteSpace(typed)) received = collect;
        else if (!TryParse(typed, out received))
        {
            failure = "Внесениот износ не е број.";
            return null;
        }
        if (received > 9999999m)
        {
            failure = "Износот е преголем.";
            return null;
        }
        if (received < collect)
        {
            failure = $"Примено {MoneyText.Format(received)} е помалку од {MoneyText.Format(collect)}.";
            return null;
        }
        return new Payment(PaymentType.Cash, Money.FromDecimal(collect), Money.FromDecimal(received),
            Money.FromDecimal(received - collect));
    }
}
