/*
 * Implements IClock by reading the machine clock afresh on every access.
 */
namespace ZalmeVex.Core.Ports;

/// <summary>Realno vreme.</summary>
public sealed class SystemClock : IClock
{
    /// <summary>
    /// Local time, so it shifts with time zone and daylight saving.
    /// </summary>
    public DateTime Now => DateTime.Now;
    public DateTime UtcNow => DateTime.UtcNow;
}
