using Microsoft.Extensions.Logging;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Core.Application;

/// <summary>
/// Checks once, at start-up, the till's clock against the time sources and logs what it found.
/// The machine's own clock is never set here.
/// </summary>
public sealed class ClockSync
{
    /// <summary>The moment the till last knew to be true, kept across restarts. A clock
    /// that then reads <i>earlier</i> than this has been wound back.</summary>
    public const string LastTrustedKey = "clock.last_trusted_utc";
    public const string LastSourceKey = "clock.last_source";

    private readonly TrustedClock _clock;
    private readonly IReadOnlyList<ITimeSource> _sources;
    private readonly ISettingsStore? _settings;
    private readonly ILogger<ClockSync>? _log;

    /// <summary>
    /// Sources are sorted by Rank once, highest first; the order of ties follows the enumeration as
    /// given.
    /// </summary>
    public ClockSync(TrustedClock clock, IEnumerable<ITimeSource> sources, ISettingsStore? settings, ILogger<ClockSync>? log = null)
    {
        ArgumentNullException.ThrowIfNull(sources);
        _clock = clock;
        _settings = settings;
        _log = log;
        _sources = sources.OrderByDescending(s => s.Rank).ToList();
    }

    /// <summary>
    /// Asks every source in order of how much it can be trusted and takes the first answer worth hearing.
    /// Returns what it found out, so the caller may say so to the cashier.
    /// </summary>
    public async Task<ClockCheck> RunAsync(CancellationToken cancellationToken = default)
    {
        foreach (ITimeSource source in _sources)
        {
            DateTime? answer;
            // A failing source is skipped, but cancellation still ends the whole run.
            try { answer = await source.GetUtcNowAsync(cancellationToken).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log?.LogDebug(ex, "Time source {Source} failed", source.Name);
                continue;
            }
            // A missing answer or one outside 2024–2100 is treated like no answer, and the next
            // source is tried.
            if (answer is not { } utc || !IsSane(utc)) continue;

            // The clock is synced before the instant is remembered, so Offset and Describe below
            // already reflect this answer.
            _clock.Sync(utc, source.Name);
            await RememberAsync(utc, source.Name, cancellationToken).ConfigureAwait(false);

            // Duration makes the two-minute threshold apply whether the local clock is ahead or
            // behind.
            if (_clock.Offset.Duration() >= WorthSaying)
                _log?.LogWarning("Часовникот на касата е поместен: {Description}", _clock.Describe());
            else
                _log?.LogInformation("Часовник: {Description}", _clock.Describe());

            return new ClockCheck(true, source.Name, _clock.Offset);
        }

        // Only reached when every source failed or gave an unusable answer.
        TimeSpan? wentBack = await WentBackwardsAsync(cancellationToken).ConfigureAwait(false);

        // No source answered: the machine's clock is used, checked against the remembered instant.
        _clock.MarkAsked();
        _log?.LogWarning("Ниту еден извор на време не одговори; се користи часовникот на компјутерот{Extra}",
                         wentBack is { } by ? $" — и тој заостанува" : string.Empty);

        // An untrusted result always carries a zero offset; Behind is set only when the clock
        // reads over a minute before the remembered instant.
        return new ClockCheck(false, string.Empty, TimeSpan.Zero, Behind: wentBack);
    }

    /// <summary>Only answers from 2024 to 2100 are taken; a PC whose clock battery has gone
    /// may report a year such as 1970.</summary>
    private static bool IsSane(DateTime utc) => utc.Year is >= 2024 and <= 2100;

    /// <summary>The instant the till last knew to be true. Remembered after every sync that answered, so that a
    /// clock which later reads <i>before</i> it can be told apart from one that merely has not heard from a server
    /// yet. Kept in the settings so that it survives a restart.</summary>
    private async Task RememberAsync(DateTime utc, string source, CancellationToken cancellationToken)
    {
        try
        {
            // Stored as round-trip "O" text so WentBackwardsAsync can parse it back with its kind
            // preserved.
            await _settings!.SetAsync(LastTrustedKey, utc.ToString("O"), cancellationToken).ConfigureAwait(false);
            await _settings.SetAsync(LastSourceKey, source, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { _log?.LogDebug(ex, "The trusted time could not be written down"); }
    }

    /// <summary>How far the clock here reads <i>behind</i> the last instant the till is known to have had
    /// right, or <see langword="null"/> if it is not, or if nothing has been remembered yet.</summary>
    private async Task<TimeSpan?> WentBackwardsAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A missing or unparsable value means nothing to compare against, so the clock is not
            // reported as wound back.
            if (!DateTime.TryParse(await _settings!.GetAsync(LastTrustedKey, cancellationToken).ConfigureAwait(false),
                                   null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime trusted))
                return null;

            // A minute either way is nobody adjusting the clock; asking about one would have the till
            // complaining about every restart that happened to come up a second before it last went down.
            TimeSpan behind = trusted.ToUniversalTime() - _clock.UtcNow;
            // Example: remembered 12:00:00, clock now 11:58:30 gives 1 min 30 s behind and is
            // reported; 11:59:30 is not.
            return behind > TimeSpan.FromMinutes(1) ? behind : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return null; }
    }

    /// <summary>
    /// Shared with ClockCheck.NeedsAttention so the logged warning and the flag shown to the
    /// cashier agree.
    /// </summary>
    public static readonly TimeSpan WorthSaying = TimeSpan.FromMinutes(2);
}

/// <summary>What the check learned about the clock.</summary>
/// <param name="Trusted">Whether any source answered at all.</param>
/// <param name="Source">Who answered.</param>
/// <param name="Offset">How far the source's time was from this machine's.</param>
/// <param name="Behind">How far this machine's clock read <i>behind the last instant the till knew to be true</i> — so that a
/// clock someone wound back is not indistinguishable from one that simply heard nothing at all.</param>
public readonly record struct ClockCheck(bool Trusted, string Source, TimeSpan Offset, TimeSpan? Behind = null)
{
    /// <summary>
    /// Whenever no source answered, attention is always needed, whether or not the clock went back.
    /// </summary>
    public bool NeedsAttention => Trusted ? Offset.Duration() >= ClockSync.WorthSaying
                                          : true;
}
