using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Core.Application;

/// <summary>
/// A paid bill to the fiscal printer, through the print ledger: the job is written before the
/// device is asked, so a receipt interrupted by a crash or a lost line is found again and
/// recovered before anything new prints, and no bill is printed twice.
/// </summary>
public sealed class FiscalPrintQueue
{
    private readonly IFiscalDevice _device;
    private readonly IPrintJobStore _jobs;
    private readonly IClock _clock;
    private readonly IAuditLog? _audit;
    private readonly SemaphoreSlim _one = new(1, 1);

    public FiscalPrintQueue(IFiscalDevice device, IPrintJobStore jobs, IClock clock, IAuditLog? audit = null)
    {
        _device = device;
        _jobs = jobs;
        _clock = clock;
        _audit = audit;
    }

    /// <summary>The fiscal printer's name.</summary>
    public string Name => _device.Name;

    /// <summary>
    /// Prints the bill's fiscal receipt (or its void). Refused while an earlier receipt is still
    /// unresolved; a bill already printed answers with its slip and is not printed again.
    /// </summary>
    public async Task<FiscalPrintResult> PrintAsync(Document document, bool isVoid = false, CancellationToken cancellationToken = default)
    {
        await _one.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var stuck = (await RecoverLockedAsync(cancellationToken).ConfigureAwait(false))
                .FirstOrDefault(j => j.DocumentId != document.Id);
            if (stuck is not null)
                return FiscalPrintResult.Failed(FiscalPrintResult.UnresolvedCode,
                    "Претходната фискална сметка не е разрешена. Проверете го фискалниот уред.");

            var job = await _jobs.BeginAsync(document.Id, isVoid, cancellationToken).ConfigureAwait(false);
            if (job.State == PrintJobState.Printed)
                return new FiscalPrintResult(true, job.SlipNumber, document.Total);
            if (job.State is PrintJobState.Sent or PrintJobState.NeedsCheck)
                return FiscalPrintResult.Failed(FiscalPrintResult.UnresolvedCode,
                    "Оваа сметка веќе е пратена на фискалниот уред и не е разрешена.");

            job = job with { State = PrintJobState.Sent, Attempts = job.Attempts + 1, UpdatedAt = _clock.Now, TotalMinor = document.Total.Minor };
            await _jobs.UpdateAsync(job, cancellationToken).ConfigureAwait(false);

            FiscalPrintResult result;
            try
            {
                result = await _device.PrintReceiptAsync(ReceiptOf(document, isVoid), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                result = FiscalPrintResult.Failed(FiscalPrintResult.UnresolvedCode, e.Message);
            }
            await _jobs.UpdateAsync(job with
            {
                State = result.Outcome switch
                {
                    PrintOutcome.Printed => PrintJobState.Printed,
                    PrintOutcome.NotPrinted => PrintJobState.Failed,
                    _ => PrintJobState.NeedsCheck,
                },
                SlipNumber = result.Success ? result.SlipNumber : job.SlipNumber,
                LastError = result.ErrorMessage,
                UpdatedAt = _clock.Now,
            }, cancellationToken).ConfigureAwait(false);
            return result;
        }
        finally
        {
            _one.Release();
        }
    }

    /// <summary>
    /// Settles the receipts left half-way (at start-up, or before printing): a receipt the device
    /// still held open is finished and counts as printed; any other waits for a check, and nothing
    /// new prints before it is settled. The receipts still unresolved come back.
    /// </summary>
    public async Task<IReadOnlyList<PrintJob>> RecoverAsync(CancellationToken cancellationToken = default)
    {
        await _one.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return await RecoverLockedAsync(cancellationToken).ConfigureAwait(false); }
        finally { _one.Release(); }
    }

    private async Task<IReadOnlyList<PrintJob>> RecoverLockedAsync(CancellationToken cancellationToken)
    {
        var unresolved = await _jobs.GetUnresolvedAsync(cancellationToken).ConfigureAwait(false);
        if (unresolved.Count == 0) return unresolved;
        // The device holds at most one open receipt: the latest job's.
        FiscalPrintResult answer;
        try { answer = await _device.RecoverOpenReceiptAsync(cancellationToken).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException) { answer = FiscalPrintResult.Offline(e.Message); }
        var latest = unresolved.MaxBy(j => j.UpdatedAt)!;
        var left = new List<PrintJob>();
        foreach (var job in unresolved)
        {
            if (job == latest && answer is { Success: true } && !answer.PrintedTotal.IsZero)
            {
                await _jobs.UpdateAsync(job with { State = PrintJobState.Printed, SlipNumber = answer.SlipNumber, LastError = null, UpdatedAt = _clock.Now },
                    cancellationToken).ConfigureAwait(false);
                if (_audit is not null)
                    await _audit.WriteAsync("FiscalReceiptRecovered", "document", job.DocumentId.ToString(),
                        data: new { answer.SlipNumber, Total = answer.PrintedTotal.Minor }, cancellationToken: cancellationToken).ConfigureAwait(false);
                continue;
            }
            var check = job with { State = PrintJobState.NeedsCheck, LastError = answer.ErrorMessage ?? job.LastError, UpdatedAt = _clock.Now };
            if (job.State == PrintJobState.Sent)
                await _jobs.UpdateAsync(check, cancellationToken).ConfigureAwait(false);
            left.Add(check);
        }
        return left;
    }

    /// <summary>The active lines and the payments, as the device takes them; an amount off goes as the percent of the line it makes.</summary>
    private static FiscalReceipt ReceiptOf(Document document, bool isVoid) => new(
        document.Id, isVoid,
        document.ActiveLines.Select(l => new FiscalReceiptLine(l.Name, l.VatGroup, l.UnitPrice, l.Quantity, l.DiscountAsPercent, l.MadeInMk)).ToList(),
        document.Payments.Select(p => new FiscalPayment(p.Type, p.Tendered.IsZero ? p.Amount : p.Tendered)).ToList());
}
