/*
 * Stores fiscal print jobs, one row per document, plus a log of receipts recovered from the fiscal
 * device, all through IDbBridge. BeginAsync creates or returns the job for a document, and
 * UpdateAsync writes progress back by job id. GetUnresolvedAsync lists jobs left in Sent or
 * NeedsCheck so they can be recovered after an outage. New rows are tagged with this instance's
 * terminal id, and the unresolved scan filters on that tag. RecordRecoveredAsync and
 * GetRecoveredAsync append to the recovered-receipt log and list it newest first.
 */
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Data.Stores;

/// <summary>
/// خزن مهام الطباعة المالية في SQLite (جدول <c>fiscal_print_job</c>) مع سجل الإيصالات
/// المستعادة من الجهاز (<c>fiscal_recovered_receipt</c>).
/// </summary>
public sealed class SqlitePrintJobStore : IPrintJobStore
{
    private readonly IDbBridge _bridge;
    private readonly IIdGenerator _ids;
    /// <summary>
    /// Supplies created_at and updated_at for new jobs.
    /// </summary>
    private readonly IClock _clock;

    // عزل الأجهزة المتقاسمة: terminalId يوسم صفوف هذا الجهاز — المسح ما بعد الانقطاع يعرض
    // صفوفه فقط. legacyToo=true يضم إليها الصفوف القديمة بلا جهاز (terminal_id='').
    private readonly Guid _terminalId;
    private readonly bool _legacyToo;

    /// <summary>
    /// The defaults give Guid.Empty and legacyToo true. An empty terminal id is written as '', the
    /// same marker legacy rows carry, so such an instance both tags and scans only rows with an
    /// empty terminal_id.
    /// </summary>
    public SqlitePrintJobStore(IDbBridge bridge, IIdGenerator ids, IClock clock,
        Guid terminalId = default, bool legacyToo = true) =>
        (_bridge, _ids, _clock, _terminalId, _legacyToo) = (bridge, ids, clock, terminalId, legacyToo);

    public async Task<PrintJob> BeginAsync(Guid documentId, bool isVoid, CancellationToken cancellationToken = default)
    {
        // BeginAsync is idempotent per document: an existing job is returned unchanged whatever
        // its state, and no insert runs.
        var existing = await GetAsync(documentId, cancellationToken).ConfigureAwait(false);
        if (existing is not null) return existing;
        var now = _clock.Now;
        // A new job starts Pending with zero attempts and slip number zero, and created and
        // updated are set to the same instant.
        var job = new PrintJob(_ids.NewId(), documentId, isVoid, PrintJobState.Pending, 0, 0, string.Empty, now, now, 0, string.Empty);
        // ON CONFLICT (document_id): إنشاء متزامن لا ينفجر، والصف الفائز هو ما يُقرأ.
        await _bridge.ExecuteAsync(
            """
            INSERT INTO fiscal_print_job (id, document_id, is_void, state, attempts, slip_number,
                                          last_error, created_at, updated_at, terminal_id)
            VALUES (@id, @documentId, @isVoid, @state, 0, 0, '', @createdAt, @updatedAt, @terminal)
            ON CONFLICT (document_id) DO NOTHING;
            """,
            new Dictionary<string, object?>
            {
                ["terminal"] = _terminalId == Guid.Empty ? string.Empty : _terminalId.ToString(),
                ["id"] = job.Id, ["documentId"] = documentId, ["isVoid"] = isVoid ? 1 : 0,
                ["state"] = job.State.ToString(), ["createdAt"] = now, ["updatedAt"] = now,
            }, cancellationToken).ConfigureAwait(false);
        // Reading back after the insert returns whichever row won a concurrent insert for the same
        // document, which may not carry this job's id. The in-memory job is used only if the read
        // finds nothing.
        return await GetAsync(documentId, cancellationToken).ConfigureAwait(false) ?? job;
    }

    public async Task<PrintJob?> GetAsync(Guid documentId, CancellationToken cancellationToken = default)
    {
        var r = await _bridge.QueryAsync(
            "SELECT * FROM fiscal_print_job WHERE document_id = @documentId;",
            new Dictionary<string, object?> { ["documentId"] = documentId }, cancellationToken).ConfigureAwait(false);
        // document_id is the insert's conflict target, so at most one row can match, and no match
        // gives null.
        return r.First is { } row ? Read(row) : null;
    }

    /// <summary>
    /// Only progress columns change; the document, void flag, creation time and terminal keep their
    /// inserted values. An unknown id updates no rows and raises nothing here.
    /// </summary>
    public Task UpdateAsync(PrintJob job, CancellationToken cancellationToken = default)
        => _bridge.ExecuteAsync(
            """
            UPDATE fiscal_print_job
               SET state = @state,
                   attempts = @attempts,
                   slip_number = @slipNumber,
                   last_error = @lastError,
                   total_minor = @total,
                   updated_at = @updatedAt
             WHERE id = @id;
            """,
            new Dictionary<string, object?>
            {
                ["id"] = job.Id, ["state"] = job.State.ToString(), ["attempts"] = job.Attempts,
                ["slipNumber"] = job.SlipNumber, ["lastError"] = job.LastError,
                ["total"] = job.TotalMinor, ["updatedAt"] = job.UpdatedAt,
            }, cancellationToken);

    // المسح ما بعد الانقطاع لهذا الجهاز فقط: صفوفه + الصفوف القديمة (terminal_id='') في
    // مرحلة legacyToo — صفوف الأجهزة الأخرى معزولة.
    public async Task<IReadOnlyList<PrintJob>> GetUnresolvedAsync(CancellationToken cancellationToken = default)
    {
        // Rows are returned oldest updated_at first. For example, terminal A with legacyToo true
        // gets A's rows plus rows whose terminal_id is '', while terminal B's rows are excluded.
        // With legacyToo false, A gets only its own rows.
        var r = await _bridge.QueryAsync(
            """
            SELECT * FROM fiscal_print_job
             WHERE state IN ('Sent', 'NeedsCheck')
               AND (terminal_id = @terminal OR (@legacy = 1 AND terminal_id = ''))
             ORDER BY updated_at;
            """,
            new Dictionary<string, object?>
            {
                ["terminal"] = _terminalId == Guid.Empty ? string.Empty : _terminalId.ToString(),
                ["legacy"] = _legacyToo ? 1 : 0,
            }, cancellationToken).ConfigureAwait(false);
        return r.Rows.Select(Read).ToList();
    }

    private static PrintJob Read(DbRow row)
    {
        // A null or unrecognized state text falls back to NeedsCheck, so the row reads as needing
        // a check instead of failing the read. Other missing columns default to zero, empty or
        // Guid.Empty.
        var state = Enum.TryParse<PrintJobState>(row.GetString("state"), out var s) ? s : PrintJobState.NeedsCheck;
        return new PrintJob(
            row.GetGuid("id") ?? Guid.Empty,
            row.GetGuid("document_id") ?? Guid.Empty,
            row.GetBoolean("is_void"),
            state,
            row.GetInt32("attempts") ?? 0,
            row.GetInt32("slip_number") ?? 0,
            row.GetString("last_error") ?? string.Empty,
            row.GetDateTime("created_at") ?? default,
            row.GetDateTime("updated_at") ?? default,
            row.GetInt64("total_minor") ?? 0,
            row.GetString("terminal_id") ?? string.Empty);
    }

    // يسجّل إيصالاً استُعيد من الجهاز؛ document_id يبقى فارغاً إن لم تكن الوثيقة موجودة.
    public Task RecordRecoveredAsync(Guid? documentId, int slipNumber, Money amount, DateTime at,
        CancellationToken cancellationToken = default)
        => _bridge.ExecuteAsync(
            """
            INSERT INTO fiscal_recovered_receipt (id, device_id, document_id, device_slip_number,
                                                  amount_minor, detected_at)
            VALUES (@id, '', (SELECT id FROM document WHERE id = @documentId), @slip, @amount, @at);
            """,
            new Dictionary<string, object?>
            {
                ["id"] = _ids.NewId(), ["documentId"] = documentId, ["slip"] = slipNumber,
                ["amount"] = amount.Minor, ["at"] = at,
            }, cancellationToken);

    /// <summary>
    /// Returns the newest detections first, at most limit rows. document_id stays nullable because
    /// RecordRecoveredAsync stores NULL when the document id was null or matched no document row,
    /// since its subselect then yields nothing. device_id is always written as ''.
    /// </summary>
    public async Task<IReadOnlyList<RecoveredReceipt>> GetRecoveredAsync(
        int limit = 50, CancellationToken cancellationToken = default)
    {
        var r = await _bridge.QueryAsync(
            """
            SELECT id, document_id, device_slip_number, amount_minor, detected_at
              FROM fiscal_recovered_receipt
             ORDER BY detected_at DESC LIMIT @limit;
            """,
            new Dictionary<string, object?> { ["limit"] = limit }, cancellationToken).ConfigureAwait(false);
        // Amounts stay in minor units and are wrapped in Money as read.
        return [.. r.Rows.Select(row => new RecoveredReceipt(
            row.GetGuid("id") ?? Guid.Empty, row.GetGuid("document_id"),
            row.GetInt32("device_slip_number") ?? 0, new Money(row.GetInt64("amount_minor") ?? 0),
            row.GetDateTime("detected_at") ?? default))];
    }
}
