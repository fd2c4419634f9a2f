namespace ZalmeVex.Core.Ports;

public interface IClock
{
    /// <summary>
    /// WorkClock stamps shifts and works out business days from Now, not UtcNow.
    /// </summary>
    DateTime Now { get; }
    DateTime UtcNow { get; }
}
