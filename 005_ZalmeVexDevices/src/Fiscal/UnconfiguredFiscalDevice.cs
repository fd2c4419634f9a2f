/*
 * Answers each device, report and operation call at once with an already completed task and no
 * device I/O. Receipt calls fail with Code and Message, report calls go through Refused, periodic
 * reports fail with Message alone, bool calls return false, and clock and cash reads return null.
 */
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Devices.Fiscal;

/// <summary>
/// Stands in for the printer when none is configured.
/// Every operation is refused with the given message and the NOT_CONFIGURED code.
/// </summary>
public sealed class UnconfiguredFiscalDevice(string why) : IFiscalDevice, IFiscalReports, IFiscalOperations
{
    public const string Code = "NOT_CONFIGURED";

    /// <summary>
    /// Kept from the constructor argument and reused as the text of every refusal and of the
    /// status.
    /// </summary>
    public string Message { get; } = why;

    /// <summary>
    /// Fixed display name, not taken from the message.
    /// </summary>
    public string Name => "Фискалниот апарат не е поставен";

    /// <summary>
    /// All three status flags are false, with Message as the status text.
    /// </summary>
    public Task<FiscalDeviceStatus> GetStatusAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new FiscalDeviceStatus(false, false, false, Message));

    public Task<FiscalPrintResult> PrintReceiptAsync(FiscalReceipt receipt, CancellationToken cancellationToken = default) =>
        Task.FromResult(FiscalPrintResult.Failed(Code, Message));

    public Task<FiscalPrintResult> RecoverOpenReceiptAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(FiscalPrintResult.Failed(Code, Message));

    public Task<FiscalReportResult> RunZReportAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(Refused());

    public Task<FiscalReportResult> RunXReportAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(Refused());

    /// <summary>
    /// Returns false for any amount, and nothing is recorded.
    /// </summary>
    public Task<bool> CashInOutAsync(Money amount, CancellationToken cancellationToken = default) =>
        Task.FromResult(false);

    public Task<bool> OpenDrawerAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(false);

    public Task<bool> SetClockAsync(DateTime when, CancellationToken cancellationToken = default) =>
        Task.FromResult(false);

    public Task<DateTime?> GetClockAsync(CancellationToken cancellationToken = default)
    {
        // Typed local so Task.FromResult yields Task<DateTime?>; a bare null could not have its
        // type inferred.
        DateTime? answer = null;
        return Task.FromResult(answer);
    }

    public Task<FiscalOperationResult> PrintPeriodicReportAsync(DateOnly from, DateOnly to, bool detailed = false, CancellationToken cancellationToken = default) =>
        Task.FromResult(FiscalOperationResult.Failed(Message));

    public Task<FiscalOperationResult> PrintPeriodicReportByNumberAsync(int first, int last, bool detailed = false, CancellationToken cancellationToken = default) =>
        Task.FromResult(FiscalOperationResult.Failed(Message));

    public Task<FiscalCashInDevice?> ReadCashAsync(CancellationToken cancellationToken = default)
    {
        // Same typing as in GetClockAsync, here for a null cash reading.
        FiscalCashInDevice? answer = null;
        return Task.FromResult(answer);
    }

    /// <summary>
    /// Builds a new failed result on each call, with number 0, a zero total and an empty VAT map.
    /// </summary>
    private FiscalReportResult Refused() =>
        new(false, 0, Money.Zero, new Dictionary<VatGroup, Money>(), Message);
}
