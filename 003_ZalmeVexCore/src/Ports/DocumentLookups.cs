/*
 * Two immutable records with value equality that carry document summaries out through the core's
 * ports.
 */
using System;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;

namespace ZalmeVex.Core.Ports;

/// <summary>
/// Callers may omit the last four fields; they default to zero guests, no timestamps and empty
/// merged tables.
/// </summary>
public sealed record OpenDocumentInfo(
    Guid              Id,
    DocumentKind      Kind,
    Guid?             TableId,
    string            TableName,
    long              OwnerUserId,
    DateTime          OpenedAt,
    Money             Total,
    int               Rounds,
    int               Guests = 0,
    DateTime?         LastOrderAt = null,
    string            MergedTables = "",
    DateTime?         PreBillPrintedAt = null);

/// <summary>
/// Number is nullable, so a document can be reported without one.
/// </summary>
public sealed record VoidInfo(Guid Id, DocumentStatus Status, int? Number);
