/*
 * Shows one section's tables and keeps them current: the floor is reloaded on start, whenever the
 * lock or signal services raise Changed, and every thirty seconds. Selecting a table opens its
 * page, except in remote sessions, which get a self-clearing flash instead. Dispose detaches all
 * three reload triggers.
 */
using Microsoft.AspNetCore.Components;
using ZalmeVex.Core.Application;

namespace ZalmeVex.Web.Components;

public partial class Floor
{
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private FloorSignal Signal { get; set; } = null!;
    [Inject] private TableLocks Locks { get; set; } = null!;
    [Inject] private PhoneTables Tables { get; set; } = null!;
    [Inject] private PhoneSession Session { get; set; } = null!;

    private PhoneFloor? _floor;
    private Timer? _clock;

    protected override async Task OnInitializedAsync()
    {
        Locks.Changed += OnChanged;
        Signal.Changed += OnChanged;
        // The timer fires on a pool thread, so OnChanged marshals through InvokeAsync before
        // reloading and rendering.
        _clock = new Timer(_ => OnChanged(), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));

        await LoadAsync(Session.SectionId);

        // The flash goes after a beat.
        if (Session.Flash is not null)
            _ = Task.Delay(3500).ContinueWith(_ => InvokeAsync(() => { Session.Flash = null; StateHasChanged(); }));
    }

    private async Task LoadAsync(Guid? section)
    {
        // With no signed-in user, _floor stays as it was.
        if (Session.User is null) return;
        _floor = await Tables.FloorAsync(section, Session.IsRemote);
        // Storing the section the result reports keeps later event and timer reloads on that same
        // section, even when null was requested.
        Session.SectionId = _floor.SectionId;
    }

    private void OnChanged() => InvokeAsync(async () => { await LoadAsync(Session.SectionId); StateHasChanged(); });

    private Task ShowSectionAsync(Guid section) => LoadAsync(section);

    private async Task ToggleMineOnlyAsync(ChangeEventArgs e)
    {
        // Only a boolean true enables the filter; null or other values disable it.
        await Tables.SetMineOnlyAsync(e.Value is true);
        await LoadAsync(Session.SectionId);
    }

    private void Open(Guid table)
    {
        if (Session.IsRemote)
        {
            // "Dorlelio" is view-only — tables are opened on the phones.
            Session.Flash = "„Dorlelio“ е само за преглед — масите се отвораат на телефоните во ресторанот.";
            StateHasChanged();
            return;
        }
        Navigation.NavigateTo($"/table/{table}");
    }

    /// <summary>
    /// Unmatched states fall back to "free".
    /// </summary>
    private static string StateClass(TableState state) => state switch
    {
        TableState.Mine => "mine",
        TableState.OtherWaiter => "other",
        TableState.BillPrinted => "other printed",
        TableState.Locked => "locked",
        _ => "free",
    };

    public void Dispose()
    {
        // Without this, the events would keep invoking OnChanged after disposal.
        Locks.Changed -= OnChanged;
        Signal.Changed -= OnChanged;
        _clock?.Dispose();
    }
}
