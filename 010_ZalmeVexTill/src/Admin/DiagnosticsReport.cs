/*
 * Builds the plain-text lines of the diagnostics page. A startup summary comes from the schema
 * version, the database file and a count of closed documents. Telemetry lines come from the outbox
 * and the uploader's policy. The telemetry base address is kept in settings, and a send on demand
 * queues a fresh report before running the uploader.
 */
using System.Globalization;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Stratus;

namespace ZalmeVex.Till;

/// <summary>The diagnostics page's lines: how the till started and stands, and the telemetry it sends.</summary>
public sealed class DiagnosticsReport(IClock clock, LocalBridge bridge, MigrationRunner migrations, ISettingsStore settings,
    TelemetryReport telemetry, TelemetryUploader uploader)
{
    public async Task<string> StartupInfoAsync()
    {
        var schema = await migrations.GetSchemaVersionAsync().ConfigureAwait(false);
        var file = new FileInfo(bridge.DatabasePath);
        // Counts every document whose status is not Open; an empty result counts as 0.
        var bills = (await bridge.QueryAsync("SELECT COUNT(*) AS n FROM document WHERE status <> 'Open';").ConfigureAwait(false)).First?.GetInt64("n") ?? 0;
        // A missing database file shows 0.0 MB; 5,242,880 bytes shows as 5.0 MB.
        return string.Join(Environment.NewLine,
            $"Верзија: {AppBuild.Label}",
            $"База: {file.FullName} ({(file.Exists ? file.Length / 1024d / 1024d : 0).ToString("0.0", CultureInfo.InvariantCulture)} MB), верзија {schema} од {MigrationRunner.NewestVersion}",
            $"Сметки: {bills}",
            $"Податоци: {AppPaths.Root}",
            $"Време: {clock.Now.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture)}, {Environment.OSVersion}, {Environment.MachineName}");
    }

    /// <summary>
    /// An unset or empty setting falls back to the uploader's default address.
    /// </summary>
    public async Task<string> TelemetryUrlAsync() =>
        await settings.GetAsync(TelemetryUploader.BaseUrlKey).ConfigureAwait(false) is { Length: > 0 } url ? url : TelemetryUploader.DefaultBaseUrl;

    public async Task<string> SaveTelemetryUrlAsync(string url)
    {
        url = url.Trim();
        if (url.Length > 0 && (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http")))
            return "Адресата почнува со https://";
        // Empty input is stored as null, so TelemetryUrlAsync then returns the default address.
        await settings.SetAsync(TelemetryUploader.BaseUrlKey, url.Length == 0 ? null : url).ConfigureAwait(false);
        return url.Length == 0 ? "Се користи стандардната адреса." : "Адресата е зачувана.";
    }

    public async Task<string> TelemetryInfoAsync()
    {
        var waiting = (await bridge.QueryAsync(
            "SELECT COUNT(*) AS n FROM outbox WHERE entity_type = 'Telemetry' AND sent_at IS NULL;").ConfigureAwait(false)).First;
        var sent = (await bridge.QueryAsync("SELECT MAX(sent_at) AS last FROM outbox WHERE entity_type = 'Telemetry';").ConfigureAwait(false))
            .First?.GetDateTime("last");
        var policy = await uploader.PolicyAsync().ConfigureAwait(false);
        // A missing count reads 0, and no send date reads as never.
        return $"Чекаат: {waiting?.GetInt64("n") ?? 0}; последно испратено: "
            + (sent is { } at ? at.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) : "никогаш")
            + $"; бесплатно до {policy.ProductLimit} артикли.";
    }

    /// <summary>Queues a report now and sends what waits; says how it went.</summary>
    public async Task<string> SendTelemetryAsync()
    {
        await telemetry.QueueAsync().ConfigureAwait(false);
        var sent = await uploader.RunAsync().ConfigureAwait(false);
        // Only a successful run appends the refreshed telemetry line.
        return sent ? "Испратено. " + await TelemetryInfoAsync().ConfigureAwait(false) : "Не се испрати: адресата не одговори.";
    }
}
