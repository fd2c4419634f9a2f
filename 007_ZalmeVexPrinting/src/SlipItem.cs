namespace ZalmeVex.Printing;

/// <summary>
/// One item on a slip. It has a name, a quantity, a unit price, a line total and a
/// discount. It may also have a comment and the parts it is made of.
/// </summary>
public readonly record struct SlipItem(
    string Name,
    decimal Quantity,
    decimal UnitPrice,
    decimal Total,
    decimal DiscountPercent = 0m,
    string? Comment = null,
    IReadOnlyList<string>? Parts = null);
