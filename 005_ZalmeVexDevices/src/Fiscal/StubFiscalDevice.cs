/*
 * Stands in for a fiscal printer in memory: receipts are recorded rather than printed, each
 * successful print takes the next slip number, and a queued failure is returned once in place of a
 * print. Each printed receipt goes into two lists, one kept for inspection and one cleared by
 * every Z report, and X and Z reports total that second list per VAT group. Cash moved in or out
 * adds up in a drawer amount that ReadCashAsync reports back. Clock, drawer and periodic-report
 * calls return fixed answers and touch no state.
 */
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;


namespace ZalmeVex.Devices.Fiscal;

/// <summary>
/// The fiscal printer that does not print. It makes a valid slip number for every receipt
/// (what a real unit would issue), keeps what was printed for the tests to look at, and can be
/// told to fail once, the way a real unit fails.
/// </summary>
public sealed class StubFiscalDevice : IFiscalDevice, IFiscalReports, IFiscalOperations
{
    private int _slipNumber;
    private int _closureNumber;

    /// <summary>If not <see langword="null"/>, the next receipt print fails this way, once.</summary>
    public FiscalPrintResult? NextFailure { get; set; }

    /// <summary>What is in the device's own kept cash drawer right now.</summary>
    public Money CashInDrawer { get; private set; } = Money.Zero;

    public StubFiscalDevice(string name = "Stub fiscal device", int firstSlipNumber = 1)
    {
        Name = name;
        // Starts one below the first number because each print increments before use, so with the
        // default of 1 the first receipt gets slip 1.
        _slipNumber = firstSlipNumber - 1;
    }

    public string Name { get; }

    private readonly List<FiscalReceipt> _printed = [];
    private readonly List<FiscalReceipt> _sinceLastReport = [];

    /// <summary>Everything that was printed, in order.</summary>
    public IReadOnlyList<FiscalReceipt> Printed => _printed;

    public Task<FiscalDeviceStatus> GetStatusAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(new FiscalDeviceStatus(true, true, false, Name));

    public Task<FiscalPrintResult> PrintReceiptAsync(FiscalReceipt receipt, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(receipt);

        // The failure is cleared before it is returned, so only one print fails. The failed
        // receipt is not recorded and the slip number does not advance.
        if (NextFailure is { } failure)
        {
            NextFailure = null;
            return Task.FromResult(failure);
        }

        _printed.Add(receipt);
        _sinceLastReport.Add(receipt);
        _slipNumber++;
        // The total is rebuilt from the lines, not taken from the receipt. A nonzero discount is
        // treated as a percentage and a zero discount as none.
        var total = receipt.Lines.Aggregate(Money.Zero,
            (sum, line) => sum + LinePricing.LineTotal(line.UnitPrice, line.Quantity,
                line.Discount.IsZero ? DiscountKind.None : DiscountKind.Percent, line.Discount, Money.Zero));

        return Task.FromResult(new FiscalPrintResult(true, _slipNumber, FiscalRounding.ToWholeDenars(total)));
    }

    /// <summary>
    /// Always reports that no receipt was left open: the current slip number and a zero amount,
    /// with nothing changed.
    /// </summary>
    public Task<FiscalPrintResult> RecoverOpenReceiptAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(new FiscalPrintResult(true, _slipNumber, Money.Zero));

    public Task<bool> CashInOutAsync(Money amount, CancellationToken cancellationToken = default)
    {
        // The amount is added with its sign, so a negative amount takes cash out.
        CashInDrawer += amount;
        return Task.FromResult(true);
    }

    public Task<bool> OpenDrawerAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);

    public Task<bool> SetClockAsync(DateTime when, CancellationToken cancellationToken = default)
        => Task.FromResult(true);

    public Task<DateTime?> GetClockAsync(CancellationToken cancellationToken = default) => Task.FromResult<DateTime?>(null);

    public Task<FiscalOperationResult> PrintPeriodicReportAsync(DateOnly from, DateOnly to,
        bool detailed = false, CancellationToken cancellationToken = default)
        => Task.FromResult(FiscalOperationResult.Ok);

    public Task<FiscalOperationResult> PrintPeriodicReportByNumberAsync(int first, int last,
        bool detailed = false, CancellationToken cancellationToken = default)
        => Task.FromResult(FiscalOperationResult.Ok);

    public Task<FiscalCashInDevice?> ReadCashAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<FiscalCashInDevice?>(
            new FiscalCashInDevice(CashInDrawer, Money.Zero, Money.Zero));

    public Task<FiscalReportResult> RunZReportAsync(CancellationToken cancellationToken = default)
    {
        // The closure number goes up before the report is built, so the first Z report is numbered
        // 1.
        _closureNumber++;
        var report = Report(_closureNumber);
        // Cleared only after the report has read it, so the next X or Z report starts from an
        // empty period.
        _sinceLastReport.Clear();
        return Task.FromResult(report);
    }

    /// <summary>
    /// Repeats the last Z number (0 before any Z) and keeps the period's receipts.
    /// </summary>
    public Task<FiscalReportResult> RunXReportAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(Report(_closureNumber));

    private FiscalReportResult Report(int number)
    {
        var byGroup = new Dictionary<VatGroup, Money>();

        foreach (var receipt in _sinceLastReport)
        {
            // Lines of a void receipt are subtracted from their group.
            var sign = receipt.IsVoid ? -1 : 1;
            foreach (var line in receipt.Lines)
            {
                var value = LinePricing.LineTotal(line.UnitPrice, line.Quantity,
                    line.Discount.IsZero ? DiscountKind.None : DiscountKind.Percent, line.Discount, Money.Zero);
                // A group that does not exist yet starts from zero. For example, a sale of 100 and
                // a void of 30 in the same group leave 70.
                byGroup[line.VatGroup] = (byGroup.TryGetValue(line.VatGroup, out var kept) ? kept : Money.Zero) + new Money(value.Minor * sign);
            }
        }

        // Only groups that appeared on some line are in the map, so an empty period gives a zero
        // total and no groups.
        var total = byGroup.Values.Aggregate(Money.Zero, (sum, value) => sum + value);

        return new FiscalReportResult(true, number, total, byGroup);
    }
}
