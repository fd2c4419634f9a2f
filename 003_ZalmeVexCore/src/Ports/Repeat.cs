/*
 * Immutable records describing ordered rounds and their lines, each flagged for availability,
 * joined-table origin and choice.
 */
using ZalmeVex.Core.Domain;

namespace ZalmeVex.Core.Ports;

public sealed record RepeatRound(int Round, DateTime OrderedAt, IReadOnlyList<RepeatLine> Lines);

public sealed record RepeatLine(
    Guid LineId, string Name, Quantity Quantity, Money Price,
    bool Available, bool FromJoinedTable, bool Chosen);
