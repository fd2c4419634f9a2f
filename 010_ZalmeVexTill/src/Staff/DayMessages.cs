using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Till;

/// <summary>The day's notes on the floor: shown in a banner, told once to each user, written by a supervisor.</summary>
public static class DayMessages
{
    private static readonly HashSet<(long User, DateOnly Day, Guid Message)> Announced = [];

    /// <summary>Today's notes; none without a message store.</summary>
    public static async Task<IReadOnlyList<DayMessage>> TodayAsync(IServiceProvider services) =>
        services.GetService<IDayMessageStore>() is { } store
            ? await store.GetForDayAsync(Today(services)).ConfigureAwait(false)
            : [];

    /// <summary>Tells the user today's notes that were not told to them yet.</summary>
    public static async Task AnnounceAsync(object owner, IServiceProvider services, UserInfo user)
    {
        var day = Today(services);
        List<DayMessage> fresh;
        var today = await TodayAsync(services);
        lock (Announced) fresh = today.Where(m => Announced.Add((user.Id, day, m.Id))).ToList();
        if (fresh.Count > 0)
            await services.GetRequiredService<ITillDialogs>()
                .InformAsync(owner, "Пораки за денес:\n\n" + string.Join("\n", fresh.Select(m => "• " + m.Text))).ConfigureAwait(false);
    }

    /// <summary>A supervisor adds a note for today or takes one off.</summary>
    public static async Task EditAsync(object owner, IServiceProvider services, UserInfo user)
    {
        if (!user.IsSupervisor || services.GetService<IDayMessageStore>() is not { } store) return;
        var dialogs = services.GetRequiredService<ITillDialogs>();
        var today = await TodayAsync(services);
        var choices = new List<DialogChoice> { new("Нова порака", "new", Emphasis.Normal, true) };
        choices.AddRange(today.Select(m => new DialogChoice("Избриши: " + m.Text, m.Id.ToString(), Emphasis.Normal, true)));
        var key = await dialogs.ChooseAsync(owner, "Пораки за денес", choices);
        if (key == "new")
        {
            var text = await dialogs.TextAsync(owner, "Нова порака", "Порака за сите за денес", string.Empty, 200, false).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(text))
                await store.AddAsync(Today(services), text.Trim(), user.Id).ConfigureAwait(false);
        }
        else if (Guid.TryParse(key, out var id))
            await store.RemoveAsync(id).ConfigureAwait(false);
    }

    private static DateOnly Today(IServiceProvider services) =>
        services.GetRequiredService<BusinessDay>().DateOf(services.GetRequiredService<IClock>().Now);
}
