namespace ZalmeVex.Core.Ports;

/// <summary>
/// Table notes and reservations, shared by every terminal on Stratus (folder
/// comment/reservations on the table bin), with the service start written
/// on the table's own ftd (folder bill_service on Stratus).
/// The local projection serves the sale screen filter; both directions are
/// only ever projected eventually.
/// </summary>
public interface ITableStateStore
{
    /// <summary>
    /// Every known table's note and reservation.
    /// </summary>
    Task<IReadOnlyList<TableMemo>> GetAllAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// One table's note and reservation, an empty memo when there is none.
    /// </summary>
    Task<TableMemo> GetAsync(Guid tableId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes the note (empty clears it) to Stratus and projects the same.
    /// </summary>
    Task SetNoteAsync(Guid tableId, string note, CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes a reservation whole (name, time and comment) to Stratus and
    /// projects the same.
    /// </summary>
    Task SetReservationAsync(
        Guid tableId, string name, string time, string comment,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes the reservation from both sides.
    /// </summary>
    Task ClearReservationAsync(Guid tableId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Starts the table's service on its bill's ftd (TableService:
    /// setService=true): legal only while the bill is still open and idle
    /// and the table free of service, so the period always belongs to one
    /// open bill—whoever moves the table afterwards is responsible.
    /// Returns the start's wall-clock string, an
    /// empty one when the bill was not idle and nothing was written.
    /// </summary>
    Task<string> StartServiceAsync(Guid tableId, CancellationToken cancellationToken = default);
}
