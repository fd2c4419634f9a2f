using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Web;

namespace ZalmeVex.Till;

/// <summary>
/// A table tapped on the floor: it is held for this till while its order is open (another till
/// or phone holding it keeps it), its open bill is read or a new one opened, and another waiter's
/// bill opens only with that right. <see cref="Release"/> gives the table back.
/// </summary>
public sealed class TableOpening(IServiceProvider services, ITillDialogs dialogs, UserInfo user)
{
    /// <summary>Whether a new table asks how many guests sit at it ("0" turns it off).</summary>
    public const string AskGuestsKey = "tables.ask_guests";

    private readonly TableLocks? _locks = services.GetService<TableLocks>();
    private readonly MasterBridge? _master = services.GetService<IDbBridge>() as MasterBridge;
    private Guid? _held;
    private Timer? _heartbeat;

    /// <summary>The order of the table (a quick sale without one); null when it does not open.</summary>
    public async Task<Document?> OpenAsync(object owner, Guid? tableId, string tableName)
    {
        var sales = services.GetRequiredService<SalesService>();
        if (tableId is not { } table) return await sales.OpenQuickBillAsync(user.Id).ConfigureAwait(true);

        if (_locks is not null)
        {
            var device = services.GetService<TerminalSettings>()?.Name ?? Environment.MachineName;
            var holder = _locks.TryTake(table, _locks.Device, device, user.Id, user.DisplayName);
            // A second till holds it on its master too, where the master's, phones' and other tills' locks are.
            if (holder is null && _master is not null)
            {
                _held = table;
                holder = await _master.TakeLockAsync(table, user.Id, user.DisplayName).ConfigureAwait(true);
            }
            if (holder is not null)
            {
                await dialogs.InformAsync(owner, $"„{tableName}“ е отворена на {holder.DeviceName} ({holder.UserName}).")
                    .ConfigureAwait(true);
                return null;
            }
            _held = table;
            // Keeps the lock alive while the order is open, as a phone's open table does.
            _heartbeat = new Timer(_ => _locks.Touch(table, _locks.Device), null, PhoneTables.Heartbeat, PhoneTables.Heartbeat);
        }

        var documents = services.GetRequiredService<IDocumentStore>();
        if (await documents.GetOpenForTableAsync(table).ConfigureAwait(true) is { } open)
        {
            if (!TableAccess.MayServe(open.OwnerUserId, user.Id))
            {
                var actions = new OpenBillActions(services, dialogs, user);
                await actions.LoadAsync().ConfigureAwait(true);
                if (!await actions.MayOpenAsync(owner, open).ConfigureAwait(true)) return null;
            }
            return await sales.GetRequiredAsync(open.Id).ConfigureAwait(true);
        }

        var guests = 0;
        var settings = services.GetService<ISettingsStore>();
        if (settings is not null && await settings.GetAsync(AskGuestsKey).ConfigureAwait(true) != "0")
        {
            if (await dialogs.NumberAsync(owner, $"Колку гости седат на „{tableName}“?", 2, 1, 99).ConfigureAwait(true) is not { } count)
                return null;
            guests = (int)count;
        }
        var bill = await sales.OpenBillAsync(user.Id, table, tableName).ConfigureAwait(true);
        if (guests > 0) await sales.SetGuestsAsync(bill, guests).ConfigureAwait(true);
        services.GetService<FloorSignal>()?.Raise();
        return bill;
    }

    /// <summary>Gives the table back to the other tills and phones.</summary>
    public void Release()
    {
        _heartbeat?.Dispose();
        if (_held is { } table && _locks is not null) _locks.Release(table, _locks.Device);
        if (_held is { } mine && _master is not null) _ = _master.ReleaseLockAsync(mine);
        _held = null;
        services.GetService<FloorSignal>()?.Raise();
    }
}
