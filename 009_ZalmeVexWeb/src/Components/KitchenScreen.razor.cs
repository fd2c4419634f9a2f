using Microsoft.AspNetCore.Components;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Web.Components;

/// <summary>
/// The kitchen display a Screen-kind device shows: the open tickets of its stations, oldest first,
/// coloured by age; a tap crosses a line out, Готово takes the ticket off, and the last one done
/// (or any of the recently done) can be brought back. Redraws when the board changes and every
/// 20 seconds for the ages and the clock.
/// </summary>
public partial class KitchenScreen
{
    /// <summary>Settings with the minutes after which a ticket turns amber and red; the till's
    /// station page sets them, 8 and 15 when unset.</summary>
    public const string AmberKey = "kitchen.screen_amber_minutes", RedKey = "kitchen.screen_red_minutes";

    [Inject] private PhoneSession Session { get; set; } = null!;
    [Inject] private KitchenBoard Board { get; set; } = null!;
    [Inject] private IClock Clock { get; set; } = null!;
    [Inject] private IServiceProvider Services { get; set; } = null!;

    private IReadOnlyList<KitchenTicket> _tickets = [];
    private IReadOnlyList<KitchenStation> _stations = [];
    private IReadOnlyList<KitchenTicket>? _done;
    private Guid? _lastDone;
    private int _amber = 8, _red = 15;
    private DateTime _now;
    private Timer? _clock;

    protected override async Task OnInitializedAsync()
    {
        Board.Changed += OnChanged;
        _clock = new Timer(_ => OnChanged(), null, TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(20));
        if (Services.GetService<ISettingsStore>() is { } settings)
        {
            _amber = int.TryParse(await settings.GetAsync(AmberKey), out var amber) ? amber : _amber;
            _red = int.TryParse(await settings.GetAsync(RedKey), out var red) ? red : _red;
        }
        if (Services.GetService<IStationStore>() is { } stations)
            _stations = (await stations.GetAsync()).Stations.Where(s => Session.Stations.Contains(s.Id)).ToList();
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        _now = Clock.Now;
        _tickets = await Board.OpenAsync(Session.Stations);
    }

    /// <summary>Board events and the timer come off the render thread.</summary>
    private void OnChanged() => InvokeAsync(async () => { await LoadAsync(); StateHasChanged(); });

    private int Minutes(KitchenTicket ticket) => Math.Max(0, (int)(_now - ticket.CreatedAt).TotalMinutes);

    private int Age(int minutes) => minutes >= _red ? 2 : minutes >= _amber ? 1 : 0;

    private Task ToggleAsync(Guid ticket, Guid line) => Board.ToggleLineAsync(ticket, line);

    private async Task DoneAsync(Guid ticket)
    {
        _lastDone = ticket;
        await Board.SetDoneAsync(ticket, true);
    }

    private async Task UndoAsync()
    {
        if (_lastDone is { } ticket) await RecallAsync(ticket);
    }

    private async Task RecallAsync(Guid ticket)
    {
        if (_lastDone == ticket) _lastDone = null;
        _done = null;
        await Board.SetDoneAsync(ticket, false);
    }

    private async Task ShowDoneAsync() => _done = await Board.RecentlyDoneAsync(Session.Stations, 20);

    public void Dispose()
    {
        Board.Changed -= OnChanged;
        _clock?.Dispose();
    }
}
