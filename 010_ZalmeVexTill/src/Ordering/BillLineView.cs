namespace ZalmeVex.Till;

/// <summary>
/// One line of a bill as the bill panel shows it: what, how many, at what price and for how
/// much, whether it is new (not yet sent to the kitchen) or cancelled, its discount, note and
/// guest.
/// </summary>
public sealed record BillLineView(
    Guid Id,
    string Name,
    decimal Quantity,
    decimal UnitPrice,
    decimal Amount,
    bool IsNew = false,
    bool IsCancelled = false,
    decimal DiscountPercent = 0,
    string? Note = null,
    int? Guest = null);
