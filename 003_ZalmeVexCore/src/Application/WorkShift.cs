namespace ZalmeVex.Core.Application;

/// <summary>
/// One stretch on the time clock: when the user clocked in, and out (null while still open), who
/// closed it when it was not the user, and the note left with a correction.
/// </summary>
public sealed record WorkShift(Guid Id, long UserId, string UserName, DateTime In, DateTime? Out, long? ClosedBy, string? Note);
