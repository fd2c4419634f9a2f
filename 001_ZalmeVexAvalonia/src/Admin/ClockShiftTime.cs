using System;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>
/// A shift's start and end as the supervisor entered them, with his note on the
/// change (null when he has none).
/// </summary>
public sealed record ClockShiftTime(DateTime Start, DateTime End, string? Note);
