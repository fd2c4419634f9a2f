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
/// from it. The tunnel's relay program and the Stratus call that hands out its address are not
/// part of this build, so the till registers none and the top bar leaves the mark off.
/// </summary>
public sealed class PulseTunnel
{
    public PulseState State { get; private set; }
    public string Hostname { get; private set; } = "";
    public string Message { get; private set; } = "";

    /// <summary>Raised on each change of <see cref="State"/>.</summary>
    public event Action? Changed;
}
