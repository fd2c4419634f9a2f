namespace ZalmeVex.Stratus;

/// <summary>What Stratus says about a shown activation code.</summary>
public enum QrActivationState
{
    /// <summary>Stratus has not heard from the phone yet.</summary>
    Waiting,
    
    /// <summary>The phone has scanned; the activation is not finished yet.</summary>
    Scanned,
    
    /// <summary>The activation finished.</summary>
    Done,

    /// <summary>The code ran out before anyone scanned it.</summary>
    Expired,
}
