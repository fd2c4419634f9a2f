namespace ZalmeVex.Core.Ports;

/// <summary>
/// Port for queuing, draining and inspecting receipt print jobs. Jobs are keyed by sale document
/// and are retried across drain passes rather than printed inline.
/// </summary>
public interface IPrintService
{
    Task<PrintQueueResult> QueuePrintAsync(Guid documentId, bool isVoid, CancellationToken cancellationToken = default);
    Task<PrintProcessResult> ProcessPendingAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PrintJob>> GetPendingJobsAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<string>> GetAvailablePrintersAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a non-nullable job, so the shown signature gives no null result for an empty queue.
    /// </summary>
    Task<PrintJob> DequeueAsync(CancellationToken cancellationToken = default);
    Task<bool> VerifySerialPortAsync(string portName, CancellationToken cancellationToken = default);
}

/// <summary>
/// Outcome of an async <see cref="IPrintService.QueuePrintAsync"/> call. The caller never blocks on the
/// dispatch: a rejected request is reported here (never thrown).
/// </summary>
public sealed record PrintQueueResult
{
    public bool Accepted { get; init; }
    /// <summary>Stable refusal code from the configured speech map (e.g. <c>printer_busy</c>). Null when accepted.</summary>
    public string? SpeechCode { get; init; }
    /// <summary>
    /// Slip number assigned to the queued job. It is nullable, so a rejected request can carry
    /// none.
    /// </summary>
    public int? SlipNumber { get; init; }
}

/// <summary>Summary of one <c>processPending</c> drain pass: how many jobs were examined and how they ended.</summary>
public sealed record PrintProcessResult
{
    public int Processed { get; init; }
    public int Printed { get; init; }
    public int Failed { get; init; }
}

/// <summary>
/// TotalMinor is the sale total in minor currency units, so 12.50 is stored as 1250.
/// </summary>
public sealed record PrintJob(
    Guid Id,
    Guid DocumentId,
    bool IsVoid,
    PrintJobState State,
    int Attempts,
    int SlipNumber,
    string? LastError,
    DateTime CreatedAt,
    DateTime UpdatedAt,
    long TotalMinor = 0L,
    string TerminalId = "");
