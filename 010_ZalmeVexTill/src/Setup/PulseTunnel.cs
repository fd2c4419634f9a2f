// STAND-IN for the outside relay that publishes the phone app under a public address and for the
// Stratus call that names that address: the address is the setting pulse.hostname (a sys_setting
// row; empty is off), and no traffic goes through anything here.
using ZalmeVex.Core.Ports;
using ZalmeVex.Web;

namespace ZalmeVex.Till;

/// <summary>Where the pulse tunnel, which publishes the phone app under a public address, stands.</summary>
public enum PulseState
{
    Off,
    Connecting,
    Verifying,
    Online,
    Failed,
}

/// <summary>
/// The pulse tunnel as the top bar shows it: its state, its public host name and the last word
/// from it. Here it follows the setting <see cref="HostKey"/> and opens the remote door
/// (<see cref="PulseAccess"/>) under that host name.
/// </summary>
public sealed class PulseTunnel(ISettingsStore settings, PulseAccess access)
{
    /// <summary>The public host name the phone app is reached under from outside the shop.</summary>
    public const string HostKey = "pulse.hostname";

    public PulseState State { get; private set; }
    public string Hostname { get; private set; } = "";
    public string Message { get; private set; } = "нема јавна адреса";

    /// <summary>Raised on each change of <see cref="State"/>.</summary>
    public event Action? Changed;

    /// <summary>Follows the setting: Online with the door open under its host name, Off with the door closed when it is empty.</summary>
    public async Task RunAsync(CancellationToken cancellationToken = default)
    {
        var host = (await settings.GetAsync(HostKey, cancellationToken).ConfigureAwait(false))?.Trim() ?? "";
        if (host == Hostname) return;
        if (host.Length > 0) access.Open(host);
        else access.Close();
        (State, Hostname) = (host.Length > 0 ? PulseState.Online : PulseState.Off, host);
        Changed?.Invoke();
    }
}
