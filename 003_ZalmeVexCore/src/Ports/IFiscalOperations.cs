using ZalmeVex.Core.Domain;

namespace ZalmeVex.Core.Ports;

/// <summary>
/// The device functions that move money or set something on the machine, as
/// opposed to printing a document — the cash drawer, the cash deposited or
/// paid out, the device's own clock. The drawer and the clock are devices in
/// the wider sense, beside the printer and the cash acceptor.
/// </summary>
public interface IFiscalOperations
{
    /// <summary>
    /// Cash deposited to (positive) or paid from (negative) the floaty,
    /// recorded as a document the moment it happens—a deposit that
    /// succeeded on the device and was then lost from the books would be
    /// the worst of both worlds. Refused when there is no open shift or
    /// the absolute value reaches 2,000,000.00.
    /// </summary>
    Task<bool> CashInOutAsync(Money amount, CancellationToken cancellationToken = default);

    /// <summary>
    /// Fires the cashbox without leaving a document behind—not an opening
    /// of the box: that is the nonsale document CashboxOpeningDocument
    /// describes, recorded in its own ledger.
    /// </summary>
    Task<bool> OpenDrawerAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The device's clock, to the nearest second.
    /// </summary>
    Task<bool> SetClockAsync(DateTime when, CancellationToken cancellationToken = default);

    /// <summary>
    /// The device's clock, to the nearest second, or null when it cannot be
    /// read—device off or out of paper. The answer is local wall-clock
    /// time, like every other fiscal timestamp; Stratus is trusted above it
    /// (TimeSourceResolver), so time only ever wanders when Stratus cannot
    /// be consulted either.
    /// </summary>
    Task<DateTime?> GetClockAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The (day, shift) totals between the two dates, the days falling
    /// inclusively within the range. With detailed set, the device's tax
    /// statement for the same days follows the totals on the slip.
    /// </summary>
    Task<FiscalOperationResult> PrintPeriodicReportAsync(
        DateOnly from, DateOnly to, bool detailed = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The same report, but for whole days rather than days by their
    /// dates—the report over day numbers that the device prints when the
    /// two numbers of its command are not given as a date range
    /// (functionPriod, BudgetPeriodicReportPreparer.PreparePeriodByDaysAndTotals).
    /// The command is the one PrintPeriodicReportAsync swaps in, only
    /// without the days' dates; asking here spelled the report differently
    /// from the router, which asked PrintPeriodicReportAsync. Days that
    /// are not on the device are skipped, as the reference skips them
    /// (variable z).
    /// </summary>
    Task<FiscalOperationResult> PrintPeriodicReportByNumberAsync(
        int first, int last, bool detailed = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The device as an instrument for reading the bill and coin
    /// acceptor—that is what the cash-in device means its function 74,
    /// always against the cash in and out device at its port, whether the
    /// one placed beside the printer or a stand-alone acceptor whose
    /// magnet answers on its own line. Null when the device is not there, because there can be no
    /// answer about what is not there.
    /// </summary>
    Task<FiscalCashInDevice?> ReadCashAsync(CancellationToken cancellationToken = default);
}
