/*
 * A business date's message text, with author id and creation time.
 */
namespace ZalmeVex.Core.Ports;

public sealed record DayMessage(
    Guid Id,
    DateOnly BusinessDate,
    string Text,
    long CreatedByUserId,
    DateTime CreatedAt);
