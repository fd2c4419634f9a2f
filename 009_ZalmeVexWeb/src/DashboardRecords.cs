using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data.Reports;

namespace ZalmeVex.Web;

/// <summary>Staff lines of the dashboard readout.</summary>
public sealed record DashboardPeople(
    IReadOnlyList<Working>                 Shifts,
    IReadOnlyList<UserTotal>               ByUser,
    IReadOnlyList<CancelTotal>             Cancelled,
    CashSettlement?                        LastSettlement,
    (int? CashBox, DateTime ClosedAt)?     LastZ);

/// <summary>Lines of the dashboard info block.</summary>
public sealed record DashboardMore(
    int                                   SoldOut,
    IReadOnlyList<DayMessage>             Messages,
    IReadOnlyList<PriceRule>              HappyHoursOn,
    IReadOnlyList<TableMemo>              Reservations,
    string                                Backend,
    IReadOnlyList<(DateOnly Day, Money T)> LastDays);
