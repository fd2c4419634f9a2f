using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Screens;

/// <summary>What holding a table came to: nothing to do on the floor, open it, or carry its bill to the next table tapped.</summary>
public enum TableActionOutcome
{
    None,
    Opened,
    Carried,
}

/// <summary>
/// What can be done with a table besides opening it: a held table offers to open it, to move or
/// merge its bill (carried to the table tapped next, or dropped there on the plan) and to hand it
/// to another waiter. Each step asks as the open-bill list does, through <see cref="OpenBillActions"/>.
/// </summary>
public sealed class TableActions(IServiceProvider services, ITillDialogs dialogs, UserInfo user)
{
    private readonly IDocumentStore _documents = services.GetRequiredService<IDocumentStore>();

    /// <summary>Asks what to do with the held table; a clear table can only be opened.</summary>
    public async Task<TableActionOutcome> HoldAsync(object owner, Guid tableId, string tableName)
    {
        var bill = await _documents.GetOpenForTableAsync(tableId);
        List<DialogChoice> choices = [new("Отвори", "open", Emphasis.Normal, true)];
        if (bill is not null)
        {
            choices.Add(new("Премести или спои со друга маса", "carry", Emphasis.Normal, true));
            choices.Add(new("Предај на друг келнер", "hand", Emphasis.Normal, true));
        }
        var caption = bill is null ? $"„{tableName}“ е слободна." : $"„{tableName}“ — {OpenBillActions.Describe(bill)}";
        switch (await dialogs.ChooseAsync(owner, caption, choices))
        {
            case "open":
                return TableActionOutcome.Opened;
            case "carry":
                return TableActionOutcome.Carried;
            case "hand" when bill is not null:
                var actions = new OpenBillActions(services, dialogs, user);
                await actions.LoadAsync();
                if (await actions.TransferAsync(owner, bill))
                    dialogs.Toast(owner, $"„{tableName}“ е предадена.");
                return TableActionOutcome.None;
            default:
                return TableActionOutcome.None;
        }
    }

    /// <summary>
    /// The bill of the first table goes to the second: onto a clear table it moves (every bill of
    /// the table), onto a table with a bill it is merged into that bill.
    /// </summary>
    public async Task DropAsync(object owner, Guid fromId, string fromName, Guid toId, string toName)
    {
        if (fromId == toId) return;
        var open = await _documents.GetOpenAsync();
        var moving = open.Where(b => b.TableId == fromId).ToList();
        if (moving.Count == 0)
        {
            await dialogs.InformAsync(owner, $"На „{fromName}“ нема отворена сметка.");
            return;
        }
        var actions = new OpenBillActions(services, dialogs, user);
        if (open.FirstOrDefault(b => b.TableId == toId) is { } target)
        {
            await actions.MergeAsync(owner, moving[0], target);
            return;
        }
        if (moving.Any(b => !actions.IsMine(b)) && !user.IsSupervisor
            && await dialogs.SupervisorAsync(owner, "Премести сметка") is null)
            return;
        if (!await dialogs.AskAsync(owner, $"Сметката од „{fromName}“ да се премести на „{toName}“?", "Премести"))
            return;
        await _documents.MoveToTableAsync(moving.Select(b => b.Id).ToList(), fromId, toId, toName,
            services.GetRequiredService<IClock>().Now);
    }
}
