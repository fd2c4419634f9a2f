namespace ZalmeVex.Stratus;

/// <summary>Where a scan-me dialog is: starting, waiting, or how it ended.</summary>
public enum QrActivationPhase
{
    /// <summary>Asking Stratus for a code, so nothing to scan yet.</summary>
    Starting,
    
    /// <summary>The code is on screen, waiting to be scanned.</summary>
    Showing,
    
    /// <summary>The phone has scanned the code.</summary>
    Scanned,
    
    /// <summary>Stratus approved the activation.</summary>
    Done,

    /// <summary>The code ran out.</summary>
    Expired,
    
    /// <summary>Stratus refused, or never answered.</summary>
    Failed,
}
