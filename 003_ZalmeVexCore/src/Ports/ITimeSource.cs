namespace ZalmeVex.Core.Ports;

/// <summary>
/// A source of the current time, in UTC. The fiscal situation carries
/// moments as wall-clock strings, so callers
/// convert to and from local time themselves. Rank orders the sources
/// when several are configured (Stratus >
/// NTP > HTTP date > the device's clock > machine clock); implementations
/// answer null from GetUtcNowAsync when they cannot answer.
/// </summary>
public interface ITimeSource
{
    /// <summary>
    /// A label for the source, kept apart from Rank, which alone decides which source wins.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Higher ranks win: Stratus (4), NTP (3), an HTTP Date header (2),
    /// the device's own clock (1) and the machine (0).
    /// </summary>
    int Rank { get; }

    /// <summary>
    /// Null when the source cannot answer, so the next lower rank is consulted; a non-null value is
    /// UTC.
    /// </summary>
    Task<DateTime?> GetUtcNowAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// The ranks of the time sources, in ascending order.
/// </summary>
public static class TimeSourceRank
{
    /// <summary>
    /// The lowest rank: used only when every other source gives null.
    /// </summary>
    public const int Machine = 0;
    /// <summary>
    /// The device's clock reports local wall-clock time and must be converted to UTC before being
    /// compared.
    /// </summary>
    public const int FiscalDevice = 1;
    /// <summary>
    /// The Date header has one-second resolution.
    /// </summary>
    public const int HttpDate = 2;
    /// <summary>
    /// Ranked above the HTTP date and below Stratus.
    /// </summary>
    public const int Ntp = 3;
    /// <summary>
    /// The highest rank: when Stratus answers, its time is used over every other source.
    /// </summary>
    public const int Stratus = 4;
}
