namespace ZalmeVex.Core.Ports;

using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;

/// <summary>
/// One closed document, as the history screen shows it.
/// </summary>
/// <remarks>
/// Carries the number of the document that voids it, if any, and the fiscal
/// mode it was closed in.
/// </remarks>
public sealed record ClosedDocumentInfo(
    Guid Id,
    DocumentKind Kind,
    int Number,
    string? TableName,
    long OwnerUserId,
    DateTime ClosedAt,
    Money Total,
    FiscalMode FiscalMode,
    int? VoidedByNumber);
