using System.Text.Json;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Core.Application;

/// <summary>
/// The newest build the last answer named: where to fetch it, how to check it, and whether it
/// must be installed. Kept in the settings, with the time the question was last answered.
/// </summary>
public sealed class UpdateManifest
{
    /// <summary>Settings key of the manifest, as JSON.</summary>
    public const string Key = "update.manifest";

    /// <summary>Settings key of the time the question was last answered.</summary>
    public const string AnsweredKey = "update.answered_at";

    public string Version { get; init; } = string.Empty;
    public string Url { get; init; } = string.Empty;
    /// <summary>The package's SHA-256, as hex.</summary>
    public string Sha256 { get; init; } = string.Empty;
    /// <summary>In bytes; 0 when not told.</summary>
    public long Size { get; init; }
    public string Notes { get; init; } = string.Empty;
    public bool Mandatory { get; init; }
    /// <summary>The platform the package is for, as <see cref="UpdateService.Arch"/> names it.</summary>
    public string Arch { get; init; } = string.Empty;

    /// <summary>Whether this names a build newer than the running one, for this platform.</summary>
    public bool IsNewerThan(string running) =>
        System.Version.TryParse(Version, out var offered) && System.Version.TryParse(running, out var current)
        && offered > current && (Arch.Length == 0 || Arch == UpdateService.Arch);

    public static Task WriteAsync(ISettingsStore settings, UpdateManifest manifest, CancellationToken cancellationToken = default) =>
        settings.SetAsync(Key, JsonSerializer.Serialize(manifest), cancellationToken);

    /// <summary>The stored manifest; null when none is stored or it cannot be read.</summary>
    public static async Task<UpdateManifest?> ReadAsync(ISettingsStore settings, CancellationToken cancellationToken = default)
    {
        var stored = await settings.GetAsync(Key, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(stored)) return null;
        try { return JsonSerializer.Deserialize<UpdateManifest>(stored); }
        catch (JsonException) { return null; }
    }

    /// <summary>Stamps that the question was answered.</summary>
    public static Task MarkAnsweredAsync(ISettingsStore settings, DateTime at, CancellationToken cancellationToken = default) =>
        settings.SetAsync(AnsweredKey, at.ToString("O"), cancellationToken);

    /// <summary>When the question was last answered; null when never.</summary>
    public static async Task<DateTime?> AnsweredAtAsync(ISettingsStore settings, CancellationToken cancellationToken = default) =>
        DateTime.TryParse(await settings.GetAsync(AnsweredKey, cancellationToken).ConfigureAwait(false),
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var at)
            ? at : null;
}
