/*
 * Supplies the Stratus server's clock as a rank-4 time source. It returns null when the active
 * endpoint is not configured, the call fails, or neither time field parses.
 */
using System.Globalization;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Stratus;

// The Stratus server's clock as a time source. Stratus ranks fourth, behind every external clock.
public sealed class StratusTimeSource : ITimeSource
{
    /// <summary>
    /// Text is matched exactly against these layouts in invariant culture, and text that fits none
    /// parses as null.
    /// </summary>
    private static readonly string[] Layouts = ["yyyyMMddHHmmss", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ssZ"];

    private readonly StratusClient _client;
    private readonly StratusOptions _options;

    public StratusTimeSource(StratusClient client, StratusOptions options)
    {
        _client = client;
        _options = options;
    }

    public string Name => "Stratus";
    public int Rank => 4;

    // ServerTimeUtc is read as UTC; failing that, ServerTime is read as local time.
    public async Task<DateTime?> GetUtcNowAsync(CancellationToken cancellationToken = default)
    {
        if (!_options.IsConfigured) return null;
        var response = await _client.GetTimeAsync(cancellationToken).ConfigureAwait(false);
        if (response is null || !response.Success) return null;
        // SpecifyKind only labels the value, so ServerTimeUtc is taken as already UTC with no
        // shift.
        if (Parse(response.ServerTimeUtc) is { } utc) return DateTime.SpecifyKind(utc, DateTimeKind.Utc);
        // ServerTime is used only when ServerTimeUtc is empty or unparsable, and it is converted
        // to UTC through this machine's time zone.
        return Parse(response.ServerTime) is { } local
            ? DateTime.SpecifyKind(local, DateTimeKind.Local).ToUniversalTime()
            : null;
    }

    private static DateTime? Parse(string? text)
    {
        var value = (text ?? string.Empty).Trim();
        return value.Length > 0 && DateTime.TryParseExact(value, Layouts, CultureInfo.InvariantCulture, DateTimeStyles.None, out var stamp)
            ? stamp
            : null;
    }
}
