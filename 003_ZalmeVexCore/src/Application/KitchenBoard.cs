using ZalmeVex.Core.Ports;

namespace ZalmeVex.Core.Application;

/// <summary>
/// The kitchen's side of the sent rounds: the tickets on the kitchen screens by station, done or
/// still cooking, and the waiter's lamp that says a table's food is ready until he has seen it.
/// </summary>
public sealed class KitchenBoard
{
    private readonly IKitchenTicketStore _store;
    private readonly IClock _clock;

    public KitchenBoard(IKitchenTicketStore store, IClock clock)
    {
        _store = store;
        _clock = clock;
    }

    /// <summary>Raised when a ticket came, changed or was seen, so the screens read again.</summary>
    public event Action? Changed;

    /// <summary>
    /// Passes a change made here on beyond this till: a second till sets it to poke the main
    /// till's screens.
    /// </summary>
    public Action? Forward { get; set; }

    /// <summary>The kitchen state of the documents' tickets that the waiter has not seen yet.</summary>
    public Task<IReadOnlyList<KitchenState>> StatesAsync(IReadOnlyCollection<Guid> documents, CancellationToken cancellationToken = default) =>
        _store.StatesAsync(documents, cancellationToken);

    /// <summary>The tickets still cooking at the stations, oldest first.</summary>
    public Task<IReadOnlyList<KitchenTicket>> OpenAsync(IReadOnlyList<long> stations, CancellationToken cancellationToken = default) =>
        _store.OpenAsync(stations, cancellationToken);

    /// <summary>The last tickets done at the stations, newest first.</summary>
    public Task<IReadOnlyList<KitchenTicket>> RecentlyDoneAsync(IReadOnlyList<long> stations, int count, CancellationToken cancellationToken = default) =>
        _store.RecentlyDoneAsync(stations, count, cancellationToken);

    /// <summary>A sent round's ticket for a station's screen.</summary>
    public async Task AddAsync(KitchenTicket ticket, CancellationToken cancellationToken = default)
    {
        await _store.AddAsync(ticket, cancellationToken).ConfigureAwait(false);
        Raise();
    }

    /// <summary>Marks a ticket done, or back to cooking.</summary>
    public async Task SetDoneAsync(Guid ticketId, bool done, CancellationToken cancellationToken = default)
    {
        await _store.SetDoneAsync(ticketId, done ? _clock.Now : null, cancellationToken).ConfigureAwait(false);
        Raise();
    }

    /// <summary>Crosses a line off the ticket, or back on.</summary>
    public async Task ToggleLineAsync(Guid ticketId, Guid lineId, CancellationToken cancellationToken = default)
    {
        await _store.ToggleLineAsync(ticketId, lineId, cancellationToken).ConfigureAwait(false);
        Raise();
    }

    /// <summary>The waiter opened the table: its done tickets are seen and the lamp goes out.</summary>
    public async Task AcknowledgeAsync(Guid documentId, CancellationToken cancellationToken = default)
    {
        await _store.AcknowledgeAsync(documentId, _clock.Now, cancellationToken).ConfigureAwait(false);
        Raise();
    }

    /// <summary>Another till changed the tickets: the screens here read them again.</summary>
    public Task ReloadScreensAsync(CancellationToken cancellationToken = default)
    {
        Changed?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>"Готово: Кујна, Шанк" for the stations done, or null when none is.</summary>
    public static string? DoneText(List<KitchenState> states) =>
        Names(states.Where(s => s.Done)) is { } names ? "Готово: " + names : null;

    /// <summary>"Се готви: Кујна" for the stations still cooking, or null when none is.</summary>
    public static string? WorkingText(List<KitchenState> states) =>
        Names(states.Where(s => !s.Done)) is { } names ? "Се готви: " + names : null;

    private static string? Names(IEnumerable<KitchenState> states)
    {
        var names = states.Select(s => string.IsNullOrWhiteSpace(s.StationName) ? "кујна" : s.StationName)
            .Distinct().ToList();
        return names.Count == 0 ? null : string.Join(", ", names);
    }

    private void Raise()
    {
        Changed?.Invoke();
        Forward?.Invoke();
    }
}
