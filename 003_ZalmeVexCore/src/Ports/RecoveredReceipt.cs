/*
 * Records a recovered receipt's slip number, amount and detection time, with an optional document
 * id.
 */
using ZalmeVex.Core.Domain;

namespace ZalmeVex.Core.Ports;

public sealed record RecoveredReceipt(
    Guid Id, Guid? DocumentId, int SlipNumber, Money Amount, DateTime DetectedAt);
