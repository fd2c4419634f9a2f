namespace ZalmeVex.Core.Domain.Documents;

/// <summary>
/// None is 0, so a default DiscountKind means no discount.
/// </summary>
public enum DiscountKind
{
    None,
    Percent,
    Amount
}

public enum DocumentKind
{
    Receipt,
    Void,
    WriteOff,
    StockTake
}

/// <summary>
/// Open is 0, so a default DocumentStatus is Open.
/// </summary>
public enum DocumentStatus
{
    Open,
    Paying,
    Closed,
    Cancelled
}

public enum FiscalMode
{
    Fiscal,
    NonFiscal,
    Invoice
}

public enum LineStatus
{
    Active,
    Cancelled
}

public enum PaymentType
{
    Cash,
    Card,
    Invoice
}
