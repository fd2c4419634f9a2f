namespace ZalmeVex.Till;

/// <summary>
/// The second display, turned to the customer: it shows the bill as it grows and thanks the guest
/// once it is paid. The Avalonia window implements it.
/// </summary>
public interface IGuestDisplay
{
    /// <summary>Shows the bill as it stands now; null (no order) clears it.</summary>
    void ShowBill(GuestBill bill);

    /// <summary>Shows the paid bill with how it was paid and the fiscal number, if any.</summary>
    void Paid(GuestBill bill, string how, int? number);
}

/// <summary>The bill as the guest sees it: its lines and the total due, in denars.</summary>
public sealed record GuestBill(IReadOnlyList<GuestLine> Lines, decimal Total)
{
    /// <summary>No lines and nothing due.</summary>
    public static GuestBill Empty { get; } = new([], 0m);

    /// <summary>The bill as the guest sees it: every line that stands, an extra under its product.</summary>
    public static GuestBill Of(ZalmeVex.Core.Domain.Documents.Document document) => new(document.ActiveLines.Select(l =>
        new GuestLine(l.Id, l.Name, l.Comment, l.Quantity.Value, l.Total.Amount, l.ParentLineId is not null)).ToList(),
        document.Total.Amount);

    /// <summary>A small bill for the setup page and the pictures, so the screen can be judged.</summary>
    public static GuestBill Demo()
    {
        GuestLine[] lines =
        [
            new(Guid.NewGuid(), "Еспресо", null, 2m, 160m, false),
            new(Guid.NewGuid(), "Пица Маргарита", "без лук", 1m, 450m, false),
            new(Guid.NewGuid(), "сирење", null, 1m, 60m, true),
            new(Guid.NewGuid(), "Сок портокал", null, 1m, 130m, false),
        ];
        return new GuestBill(lines, lines.Sum(line => line.Total));
    }
}

/// <summary>
/// One line of <see cref="GuestBill"/>: an extra (<see cref="IsExtra"/>) belongs to the line above
/// it and shows no quantity; <see cref="Detail"/> is a second, smaller row (a note or a discount).
/// </summary>
public sealed record GuestLine(Guid Id, string Name, string? Detail, decimal Quantity, decimal Total, bool IsExtra);
