using ZalmeVex.Core.Domain.Documents;

namespace ZalmeVex.Core.Ports;

public interface IDocumentStore
{
    Task<Document?> GetAsync(Guid id, CancellationToken cancellationToken = default);
    Task InsertAsync(Document document, CancellationToken cancellationToken = default);
    Task AddLineAsync(Guid documentId, DocumentLine line, CancellationToken cancellationToken = default);
    Task UpdateLineAsync(Guid documentId, DocumentLine line, CancellationToken cancellationToken = default);
    Task UpdateLinesAsync(Guid documentId, IReadOnlyList<DocumentLine> lines, DateTime at, CancellationToken cancellationToken = default);
    Task RemoveLineAsync(Guid documentId, Guid lineId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Changed, added and removed lines go in one call with one timestamp.
    /// </summary>
    Task SaveCurrentLinesAsync(Guid documentId, IReadOnlyList<DocumentLine> changed, IReadOnlyList<DocumentLine> added,
        IReadOnlyList<Guid> removed, DateTime at, CancellationToken cancellationToken = default);
    /// <summary>
    /// A cancel needs an approver. The reason is optional.
    /// </summary>
    Task CancelLineAsync(Guid documentId, Guid lineId, long approverUserId, DateTime at, string? reason = null,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// The line is split into what remains and what is struck off. Both are passed whole, along
    /// with an approver.
    /// </summary>
    Task ReduceLineAsync(Guid documentId, DocumentLine remaining, DocumentLine struckOff, long approverUserId, DateTime at,
        string? reason = null, CancellationToken cancellationToken = default);
    Task ConfirmRoundAsync(Guid documentId, int roundNumber, long userId, Guid terminalId, DateTime at,
        CancellationToken cancellationToken = default);
    Task<int> CloseAsync(Document document, FiscalMode fiscalMode, DateTime closedAt, CancellationToken cancellationToken = default);
    Task<bool> IsDayClosedAsync(DateOnly businessDate, CancellationToken cancellationToken = default);
    Task MarkPayingAsync(Document document, DateTime at, CancellationToken cancellationToken = default);
    Task ReopenAsync(Guid documentId, DateTime at, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Guid>> GetPayingAsync(CancellationToken cancellationToken = default);
    Task<VoidInfo?> GetVoidOfAsync(Guid originalDocumentId, CancellationToken cancellationToken = default);
    Task CancelAsync(Document document, DateTime cancelledAt, CancellationToken cancellationToken = default);
    Task SetCustomerAsync(Guid documentId, Guid? customerId, DateTime at, CancellationToken cancellationToken = default);
    /// <summary>
    /// newTarget comes after cancellationToken, so pass it by name.
    /// </summary>
    Task MoveLinesAsync(Guid sourceDocumentId, Guid targetDocumentId, IReadOnlyList<DocumentLine> movedLines,
        IReadOnlyList<Guid> sourceLineIds, DateTime at, IReadOnlyList<DocumentLine>? reducedLines = null,
        CancellationToken cancellationToken = default, Document? newTarget = null);
    Task ChangeOwnerAsync(Guid documentId, long newOwnerUserId, DateTime at, CancellationToken cancellationToken = default);
    Task MergeAsync(Guid sourceDocumentId, Guid targetDocumentId, IReadOnlyList<DocumentLine> movedLines, DateTime at,
        CancellationToken cancellationToken = default);
    Task SetGuestsAsync(Guid documentId, int guests, DateTime at, CancellationToken cancellationToken = default);
    Task RecordPreBillAsync(Guid documentId, int copy, DateTime at, CancellationToken cancellationToken = default);
    Task MoveToTableAsync(IReadOnlyList<Guid> documentIds, Guid fromTableId, Guid toTableId, string toTableName, DateTime at,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Unmerge takes back the restored document, its lines, the ids to take off the target, and
    /// guestsBack.
    /// </summary>
    Task UnmergeAsync(Guid targetDocumentId, Guid? targetTableId, Document restored, IReadOnlyList<DocumentLine> restoredLines,
        IReadOnlyList<Guid> targetLineIds, int guestsBack, DateTime at, CancellationToken cancellationToken = default);
    Task DeleteEmptyAsync(Guid documentId, CancellationToken cancellationToken = default);
    Task DeleteOpenAsync(Guid documentId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<OpenDocumentInfo>> GetOpenAsync(long? ownerUserId = null, CancellationToken cancellationToken = default);
    Task<OpenDocumentInfo?> GetOpenForTableAsync(Guid tableId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ClosedDocumentInfo>> GetClosedAsync(DateOnly businessDate, CancellationToken cancellationToken = default);
    /// <summary>
    /// This overload takes a first and last day and an optional owner. The one above takes a single
    /// day.
    /// </summary>
    Task<IReadOnlyList<ClosedDocumentInfo>> GetClosedAsync(DateOnly first, DateOnly last, long? ownerUserId,
        CancellationToken cancellationToken = default);
}
