using ZalmeVex.Core.Domain;

namespace ZalmeVex.Core.Ports;

/// <summary>
/// Stored state of one print job; NeedsCheck marks a receipt whose outcome the budget left
/// undecided and that waits for Stratus reconciliation.
/// </summary>
public enum PrintJobState
{
    /// <summary>
    /// Recorded by BeginAsync before the session opens, so recovery can repeat the same call.
    /// </summary>
    Pending,
    /// <summary>
    /// Sent but not yet confirmed, so the receipt counts as unresolved.
    /// </summary>
    Sent,
    /// <summary>
    /// Confirmed printed by the device.
    /// </summary>
    Printed,
    /// <summary>
    /// Confirmed not printed, so the document can be printed again.
    /// </summary>
    Failed,
    /// <summary>
    /// Neither printed nor failed can be told; recovery has to resolve it before anything new
    /// prints.
    /// </summary>
    NeedsCheck,
}

/// <summary>
/// Result of a fiscal receipt. NotPrinted means the budget confirmed the
/// receipt did not print; Unknown means the budget itself said its
/// geometry changed as it went (wrong_header and the like), so it may or
/// may not have printed—both are deterministic answers from
/// TARGETPRINTER/FINALPRINTMODEL and were treated as such; any other
/// budget error (buffer overflow, peripheral failure, transport fault) is
/// not a deterministic answer to anything and stays an exception with
/// persisted state—NeedsCheck—for Stratus reconciliation. Budget
/// exceptions are defined and collected in tax_engine.cs.
/// </summary>
public enum PrintOutcome
{
    /// <summary>
    /// The budget confirmed the receipt printed.
    /// </summary>
    Printed,
    /// <summary>
    /// The budget confirmed the receipt did not print.
    /// </summary>
    NotPrinted,
    /// <summary>
    /// The budget reported its geometry changed mid-print, so the receipt may or may not exist.
    /// </summary>
    Unknown,
}

/// <summary>
/// Fiscal print ledger by doom.allDevices pos_print_jobs schema: v4
/// (pos_customers unification — recipient by FK instead of text). v3
/// legacy text customer columns removed from the schema (v5) — only the
/// v2 → v3 rebuild conversion still reads them. v2 earlier recipient
/// text columns. v1 document_id key, call arguments of the ESC0
/// receipt call, serialized ESC/POS from translateDocumentRawText, ten
/// states. The legacy tail (budget_* renames, customer_* copies to
/// discount_card, bypass_stratus, pos_private_checkins, tip) left the
/// schema at v5; the v5 → v6 rebuild (note the third triggers print's
/// last resort for a tip), line_error, s23_customer, tip_update and
/// table_name at v5 left it at v6; the barcode_override column left it
/// at v7; the table_number column left it at v8; the display_lang column
/// left it at v9; the discount_name column and its absent-value
/// migration clear left the schema at v10.
/// Port.
/// </summary>
public interface IPrintJobStore
{
    /// <summary>
    /// Records the job for the document before the session is even opened,
    /// so recovery can repeat exactly the same sale or cancel call rather
    /// than reconstructing it from the document. The returned job carries its sequence number: sequence_no
    /// is the only identity the ПРО logger writes into its messages, and a
    /// receipt can sit unresolved in the ledger while a later one begins—the
    /// logger has to bind the events that belong to an unresolved receipt to
    /// its number, not to whatever number every later receipt happens to
    /// carry.
    /// </summary>
    Task<PrintJob> BeginAsync(
        Guid documentId, bool isVoid,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The ledger entry for one document, or null when BeginAsync was never called for it.
    /// </summary>
    Task<PrintJob?> GetAsync(
        Guid documentId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Persists the job's new state; recovery relies on it being written before the next step.
    /// </summary>
    Task UpdateAsync(PrintJob job, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unresolved receipts across all tables, for recovery before anything new prints.
    /// </summary>
    Task<IReadOnlyList<PrintJob>> GetUnresolvedAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// One receipted sale the device's log shows that the ledger has no
    /// answer for (TryRecoverUnresolvedAsync): appended to pos_recovered_receipts,
    /// the Z report's merge reads the whole log and nothing here deletes.
    /// documentId is the recovered row when the slip number is already in
    /// the ledger under a different sequence number (the v13 capture
    /// overwrote it where the device's log kept the earlier printing — the
    /// wrong-sequence finding), null for a
    /// sale the ledger never heard of.
    /// </summary>
    Task RecordRecoveredAsync(
        Guid? documentId, int slipNumber, Money amount, DateTime at,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The receipts the device printed without the ledger's knowledge, at
    /// most limit of them—the projection is meant to stay small the way
    /// pos_void_overrides is (the Z report widens its key log with one
    /// window on the other, CONTINUING).
    /// </summary>
    Task<IReadOnlyList<RecoveredReceipt>> GetRecoveredAsync(
        int limit = 50, CancellationToken cancellationToken = default);
}
