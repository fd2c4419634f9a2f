using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Ports;
using ZalmeVex.Stratus;

namespace ZalmeVex.Till;

/// <summary>
/// The floor plan kept on Stratus: backed up whenever it may have changed, and offered back to a
/// till whose floor is still empty (a new or reinstalled till of the same shop).
/// </summary>
public static class FloorPlanSync
{
    /// <summary>The version of the plan on Stratus the user said no to, so it is not offered again.</summary>
    public const string DeclinedKey = "floor.stratus_declined";

    /// <summary>Queues the plan for Stratus when it changed since the last one queued.</summary>
    public static async Task BackUpAsync(IServiceProvider services)
    {
        ArgumentNullException.ThrowIfNull(services);
        if (services.GetService<IFloorBackupStore>() is not { } store) return;
        var now = services.GetService<IClock>()?.Now ?? DateTime.Now;
        await store.QueueIfChangedAsync(now).ConfigureAwait(false);
    }

    /// <summary>
    /// Offers a supervisor the plan saved on Stratus when this till has no tables yet; true when
    /// it was put in. An unreachable Stratus offers nothing.
    /// </summary>
    public static async Task<bool> OfferFromStratusAsync(object owner, IServiceProvider services, ITillDialogs dialogs, UserInfo user)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(dialogs);
        ArgumentNullException.ThrowIfNull(user);
        if (!user.IsSupervisor || services.GetService<StratusOptions>() is not { IsConfigured: true }
            || services.GetService<FloorPlanRestore>() is not { } restore || services.GetService<IFloorBackupStore>() is not { } store)
            return false;
        if ((await store.ExportAsync().ConfigureAwait(true)).Tables.Length > 0) return false;
        (int Version, string SavedAt, FloorBackup Plan)? saved;
        try
        {
            saved = await restore.AvailableAsync().ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            return false;
        }
        if (saved is not { } found) return false;
        var settings = services.GetService<ISettingsStore>();
        if (settings is not null && await settings.GetAsync(DeclinedKey).ConfigureAwait(true) == found.Version.ToString()) return false;
        if (!await dialogs.AskAsync(owner, $"На Stratus е зачуван распоредот на салата ({found.SavedAt}: {found.Plan.Sections.Length} сали, " +
                $"{found.Plan.Tables.Length} маси). Да се врати на оваа каса?", "Врати").ConfigureAwait(true))
        {
            if (settings is not null) await settings.SetAsync(DeclinedKey, found.Version.ToString()).ConfigureAwait(true);
            return false;
        }
        await restore.RestoreAsync(found.Plan, found.Version).ConfigureAwait(true);
        dialogs.Toast(owner, "Распоредот на салата е вратен од Stratus.");
        return true;
    }
}
