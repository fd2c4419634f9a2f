namespace ZalmeVex.Core.Ports;

/// <summary>A user as the staff editor lists it.</summary>
public sealed record StaffEntry(long Id, string Username, string DisplayName, string Pin, bool IsSupervisor, bool CanDiscount,
    bool IsLocal, bool IsRetired)
{
    /// <summary>The largest discount percent the user may give.</summary>
    public decimal DiscountLimit { get; init; }
}

/// <summary>What the staff editor writes for a user.</summary>
public sealed record StaffDraft(string DisplayName, string Pin, bool IsSupervisor, bool CanDiscount)
{
    public decimal DiscountLimit { get; init; }
}

/// <summary>Adds, changes, retires and restores local users. Port.</summary>
public interface IStaffEditor
{
    Task<IReadOnlyList<StaffEntry>> ListAsync(bool includeRetired = false, CancellationToken cancellationToken = default);
    Task<long> CreateAsync(StaffDraft draft, CancellationToken cancellationToken = default);
    Task UpdateAsync(long id, StaffDraft draft, CancellationToken cancellationToken = default);
    Task SetDiscountLimitAsync(long id, decimal limit, CancellationToken cancellationToken = default);
    Task RetireAsync(long id, CancellationToken cancellationToken = default);
    Task RestoreAsync(long id, CancellationToken cancellationToken = default);
    /// <summary>exceptId is left out, so a user keeps their own PIN when edited.</summary>
    Task<bool> PinTakenAsync(string pin, long? exceptId = null, CancellationToken cancellationToken = default);
}
