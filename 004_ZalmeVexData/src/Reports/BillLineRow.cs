using ZalmeVex.Core.Domain;

namespace ZalmeVex.Data.Reports;

/// <summary>Uma linha do recibo — produto, quantidade, total, além do estado de anulação.</summary>
public readonly record struct BillLineRow(
    string Name,
    Quantity Quantity,
    Money UnitPrice,
    Money Total,
    bool IsCancelled,
    Quantity CancelledQuantity,
    string CancelReason,
    string CancelledBy,
    int Round);
