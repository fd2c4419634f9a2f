using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Till;

/// <summary>A line the floor shows about tables, and the names of the tables it marks.</summary>
public sealed record TableNotice(string Text, IReadOnlyList<string> Tables);

/// <summary>
/// What guests asked for from their tables since the floor last looked: a waiter called or the
/// bill asked for through the table's QR code. Each call is told once; a waiter who may not see
/// the others' tables hears only of free tables and his own.
/// </summary>
public sealed class TableNotices(IServiceProvider services, UserInfo user)
{
    private readonly HashSet<(Guid Table, DateTime At)> _told = [];
    private Dictionary<Guid, string>? _names;

    /// <summary>The calls not told yet; empty when there are none.</summary>
    public async Task<IReadOnlyList<TableNotice>> CheckAsync()
    {
        if (services.GetService<TableCalls>() is not { } calls) return [];
        var fresh = (await calls.OpenAsync().ConfigureAwait(true)).Where(c => !_told.Contains((c.TableId, c.At))).ToList();
        if (fresh.Count == 0) return [];
        _told.UnionWith(fresh.Select(c => (c.TableId, c.At)));

        var settings = services.GetService<ISettingsStore>();
        if (!user.IsSupervisor && settings is not null && !await settings.GetBoolAsync(FloorSetup.SeeOthersKey, true).ConfigureAwait(true))
        {
            var others = (await services.GetRequiredService<IDocumentStore>().GetOpenAsync().ConfigureAwait(true))
                .Where(b => b.TableId is not null && b.OwnerUserId != user.Id).Select(b => b.TableId!.Value).ToHashSet();
            fresh.RemoveAll(c => others.Contains(c.TableId));
        }
        var notices = new List<TableNotice>();
        foreach (var call in fresh.OrderBy(c => c.At))
        {
            var name = await NameAsync(call.TableId).ConfigureAwait(true);
            notices.Add(new TableNotice(call.WantsBill ? $"{call.At:HH:mm} „{name}“ ја бара сметката."
                : $"{call.At:HH:mm} „{name}“ го повикува келнерот.", [name]));
        }
        return notices;
    }

    private async Task<string> NameAsync(Guid tableId)
    {
        if (_names is null || !_names.ContainsKey(tableId))
        {
            var masterData = services.GetRequiredService<IMasterDataStore>();
            _names = [];
            foreach (var section in await masterData.GetSectionsAsync().ConfigureAwait(true))
                foreach (var table in await masterData.GetTablesAsync(section.Id).ConfigureAwait(true))
                    _names[table.Id] = table.Name;
        }
        return _names.GetValueOrDefault(tableId, "?");
    }
}
