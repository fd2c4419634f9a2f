using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Till;

/// <summary>Who works the till now, and the audit log's entries written in that person's name.</summary>
public interface ICurrentEmployee
{
    /// <summary>The employee logged in, or null at the login screen.</summary>
    UserInfo? Employee { get; }

    /// <summary>Writes what was done to the audit log under the employee logged in; <paramref name="approverUserId"/> is whoever allowed it.</summary>
    Task RecordAsync(string action, string? entity, string? entityId, long? approverUserId, object? data = null,
        CancellationToken cancellationToken = default);
}

/// <summary>Whether the till runs its training copy, where nothing done counts.</summary>
public interface ITrainingMode
{
    bool IsTraining { get; }
}

/// <summary>Removes tables and sections from the catalogue with what hangs off them (notes,
/// reservations, objects); false when the catalogue refuses.</summary>
public interface IMasterDataDeleter
{
    Task<bool> DeleteTableAsync(Guid tableId, CancellationToken cancellationToken = default);

    Task<bool> DeleteSectionAsync(Guid sectionId, CancellationToken cancellationToken = default);
}

/// <summary>The bills open on a table: the order and the parts split off it.</summary>
public interface IOrderSplitStore
{
    Task<IReadOnlyList<OpenDocumentInfo>> OpenOnTableAsync(Guid tableId, CancellationToken cancellationToken = default);
}

/// <summary>The employee <see cref="LoginService"/> logged in, written to <see cref="IAuditLog"/>.</summary>
public sealed class LoggedInEmployee(LoginService login, IAuditLog audit) : ICurrentEmployee
{
    public UserInfo? Employee => login.CurrentUser;

    public Task RecordAsync(string action, string? entity, string? entityId, long? approverUserId, object? data = null,
        CancellationToken cancellationToken = default) =>
        audit.WriteAsync(action, entity, entityId, Employee?.Id ?? approverUserId,
            approverUserId == Employee?.Id ? null : approverUserId, data, cancellationToken);
}

/// <summary>The training switch the till was started with.</summary>
public sealed class TillTrainingMode(TillOptions options) : ITrainingMode
{
    public bool IsTraining => options.Training;
}

/// <summary>Removes through <see cref="ITableConfigStore"/>, then the table's note and reservation
/// or the section's objects.</summary>
public sealed class MasterDataDeleter(ITableConfigStore tables, IFloorPlanStore? plan, ITableStateStore? memos) : IMasterDataDeleter
{
    public async Task<bool> DeleteTableAsync(Guid tableId, CancellationToken cancellationToken = default)
    {
        if (memos is not null)
        {
            var memo = await memos.GetAsync(tableId, cancellationToken).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(memo.Note)) await memos.SetNoteAsync(tableId, string.Empty, cancellationToken).ConfigureAwait(false);
            if (memo.IsReserved) await memos.ClearReservationAsync(tableId, cancellationToken).ConfigureAwait(false);
        }
        // A table with history is only put away (false), which is a delete for the floor too.
        await tables.DeleteAsync(tableId, cancellationToken).ConfigureAwait(false);
        return true;
    }

    public async Task<bool> DeleteSectionAsync(Guid sectionId, CancellationToken cancellationToken = default)
    {
        if (!await tables.DeleteSectionAsync(sectionId, cancellationToken).ConfigureAwait(false)) return false;
        if (plan is not null)
            foreach (var floorObject in await plan.GetObjectsAsync(sectionId, cancellationToken).ConfigureAwait(false))
                await plan.DeleteObjectAsync(floorObject.Id, cancellationToken).ConfigureAwait(false);
        return true;
    }
}

/// <summary>The open bills of <see cref="IDocumentStore"/> that stand on the table.</summary>
public sealed class OpenBillsOnTables(IDocumentStore documents) : IOrderSplitStore
{
    public async Task<IReadOnlyList<OpenDocumentInfo>> OpenOnTableAsync(Guid tableId, CancellationToken cancellationToken = default) =>
        [.. (await documents.GetOpenAsync(cancellationToken: cancellationToken).ConfigureAwait(false)).Where(d => d.TableId == tableId)];
}
