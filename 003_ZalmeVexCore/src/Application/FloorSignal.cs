namespace ZalmeVex.Core.Application;

/// <summary>
/// "The floor changed": raised after a bill, a table or a lock changed, so every floor that is
/// shown (till screens, phones, the owner's dashboard) reads it again.
/// </summary>
public sealed class FloorSignal
{
    /// <summary>Raised on every change, local or told by another till.</summary>
    public event Action? Changed;

    /// <summary>
    /// Passes a local change on beyond this till: a second till sets it to poke the main till,
    /// which tells everyone else.
    /// </summary>
    public Action? Forward { get; set; }

    /// <summary>A change made here: told to this till's listeners and passed on.</summary>
    public void Raise()
    {
        RaiseLocal();
        Forward?.Invoke();
    }

    /// <summary>A change that came from elsewhere: told to this till's listeners only.</summary>
    public void RaiseLocal() => Changed?.Invoke();
}
