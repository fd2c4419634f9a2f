namespace ZalmeVex.Core.Application;

public interface IWorkShiftStore
{
    /// <summary>
    /// WorkClock treats a null result as no open shift.
    /// </summary>
    Task<WorkShift?> GetOpenAsync(long userId, CancellationToken cancellationToken = default);
    Task<WorkShift> OpenAsync(long userId, DateTime at, CancellationToken cancellationToken = default);
    /// <summary>
    /// WorkClock passes null for closedBy and note when the owner punches out, and fills both when
    /// a supervisor closes.
    /// </summary>
    Task CloseAsync(Guid shiftId, DateTime at, long? closedBy, string? note, CancellationToken cancellationToken = default);
    Task CorrectAsync(Guid shiftId, DateTime clockIn, DateTime? clockOut, long correctedBy, string note, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<WorkShift>> GetAsync(DateTime from, DateTime to, CancellationToken cancellationToken = default);
}
