using Avalonia.Controls;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Core.Application;
using ZalmeVex.Stratus;
using ZalmeVex.Till;
using ZalmeVex.Web.Till;

namespace ZalmeVex.Avalonia.Screens;

/// <summary>Shows Stratus's state on the application's one top bar — armed,
/// syncing, last sync, failed — and turns the bar's refresh request into a
/// pull.</summary>
public static class TopBarStatus
{
    private static TopBar? _attached;

    public static void Attach(IServiceProvider services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // The till that built the bar; the guard keeps the subscriptions from
        // doubling up should some other path ever reach here twice.
        if (MainWindow.Current?.Bar is not { } bar || ReferenceEquals(_attached, bar)) return;
        _attached = bar;

        // The Training marker follows the till's own setting.
        var till = services.GetService<TillOptions>();
        bar.Training = till?.Training == true;

        // Whether the till's clock can be trusted, asked whenever the bar needs it.
        var clock = services.GetService<TrustedClock>();
        if (clock is not null) bar.Trusted = () => clock.IsTrusted;

        var stratus = services.GetService<StratusStatus>();
        var options = services.GetService<StratusOptions>();
        var sync = services.GetService<SyncSignals>();
        var backend = services.GetService<BackendSelection>();

        // A till client has no local book of its own, so Stratus is not how it
        // is reached — the main till's address is, and that truthfully means
        // "up" (or not) in a way that has nothing to do with the cloud.
        var client = services.GetService<TillOptions>()?.Client;
        // A client with a main-till pulse shows only the link, and the return below skips both the
        // tunnel and the Stratus wiring.
        if (client is not null && services.GetService<MasterPulse>() is { } master)
        {
            bar.Testing = false;
            // Refresh is hidden because there is no sync of its own to pull.
            bar.ShowRefresh(false, false, null, false);
            bar.ShowLink(master.Describe(), master.Online);

            // The pulse alone knows when a main till that was up has just gone
            // down; the link follows each change.
            master.StateChanged += () => Dispatcher.UIThread.Post(() => bar.ShowLink(master.Describe(), master.Online));
            return;
        }
        else if (services.GetService<PulseTunnel>() is { } pulse)
        {
            // The tunnel's own state — waiting, up with its address, or down
            // with the reason.
            pulse.Changed += () => Dispatcher.UIThread.Post(() => ShowPulse());
            ShowPulse();

            void ShowPulse()
            {
                // Null means neither working nor failed, for any state other than the four named
                // here; Connecting and Verifying already count as up, and busy marks them as not
                // yet online.
                bool? up = pulse.State switch
                {
                    PulseState.Connecting or PulseState.Verifying or PulseState.Online => true,
                    PulseState.Failed => false,
                    _ => null,
                };
                var busy = pulse.State is PulseState.Connecting or PulseState.Verifying;
                var text = pulse.State switch
                {
                    PulseState.Connecting => "„Оксипулс“ чека: " + pulse.Message,
                    PulseState.Verifying or PulseState.Online => "„Оксипулс“: https://" + pulse.Hostname,
                    _ => "„Оксипулс“ не работи: " + pulse.Message,
                };
                bar.ShowPulse(up, busy, text);
            }
        }

        // Without Stratus the bar keeps only what was set above: no refresh handler and no sync
        // state.
        if (stratus is null) return;

        // With no SyncSignals the click does nothing, and Refresh also hides the button in that
        // case.
        bar.RefreshRequested += () => sync?.PullNow();
        stratus.Changed += (_, _) => Dispatcher.UIThread.Post(Refresh);
        Refresh();

        void Refresh()
        {
            bar.Testing = stratus.IsConfigured && options?.UseTest == true;
            // Off when Stratus is unconfigured, or when its options exist, are unconfigured and
            // the backend is not ERP. For example, a non-ERP backend with unconfigured options
            // gives off even if stratus.IsConfigured is true.
            var off = !stratus.IsConfigured || options is not null && !options.IsConfigured && backend?.IsErp != true;
            bar.ShowStratus(!off && stratus.IsOnline, till?.Training == true, stratus.PendingUploads);
            bar.ShowRefresh(!off && sync is not null, stratus.Syncing, stratus.LastSync, stratus.LastSyncFailed);
        }
    }
}
