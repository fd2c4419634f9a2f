namespace ZalmeVex.Core.Ports;

/// <summary>
/// The two device reports over the current day—Z (closes the business day)
/// and X (intermediate figures, the day stays open)—kept apart from the
/// receipt port: a report touches neither fiscal state nor the slip ledger,
/// lays nothing down for the ПРО logger, and means something else to the
/// device. A transport asks the budget's printer for one over the device's
/// command; the numbers can only
/// be compared against what the device printed. Port.
/// </summary>
public interface IFiscalReports
{
    /// <summary>
    /// Z: closes the business day when there is one to close.
    /// </summary>
    Task<FiscalReportResult> RunZReportAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// X: intermediate figures of the open day (the day stays open); refused
    /// when no day is open.
    /// </summary>
    Task<FiscalReportResult> RunXReportAsync(CancellationToken cancellationToken = default);
}
