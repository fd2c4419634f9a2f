using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Stratus;

/// <summary>
/// Sends the usage report waiting in the outbox and stores the policy that
/// comes back, so it applies from the next bill on.
/// </summary>
public sealed class TelemetryUploader
{
    /// <summary>Settings key the answer is stored under as JSON.</summary>
    public const string PolicyKey = "telemetry.policy";

    /// <summary>Where the report goes when nobody has said otherwise.</summary>
    public const string DefaultBaseUrl = "https://docs.pos-cloud.example/";

    /// <summary>Settings key that overrides the address above.</summary>
    public const string BaseUrlKey = "telemetry.baseUrl";

    private readonly HttpClient _http;
    private readonly IDbBridge _bridge;
    private readonly ISettingsStore _settings;
    private readonly ILogger<TelemetryUploader>? _log;

    /// <summary>Sets up the report.</summary>
    public TelemetryUploader(HttpClient http, IDbBridge bridge, ISettingsStore settings,
        ILogger<TelemetryUploader>? log = null)
    {
        _http = http;
        _bridge = bridge;
        _settings = settings;
        _log = log;
    }

    /// <summary>
    /// Sends the oldest report that is waiting in the outbox, marks it sent
    /// and turns the answer into policy. False when nothing was waiting or
    /// the report did not go.
    /// </summary>
    public async Task<bool> RunAsync(CancellationToken cancellationToken = default)
    {
        // Only the oldest unsent telemetry row is taken per run, so a backlog drains one report
        // per call, in creation order.
        DbResult waiting = await _bridge.QueryAsync(
            """
            SELECT id, payload_json FROM outbox
             WHERE entity_type = @type AND sent_at IS NULL
             ORDER BY created_at
             LIMIT 1;
            """,
            new Dictionary<string, object?> { ["type"] = "Telemetry" },
            cancellationToken).ConfigureAwait(false);

        DbRow? row = waiting.First;
        if (row is null)
        {
            return false;
        }

        // A row with no payload is still sent as an empty JSON object rather than skipped, so it
        // can be marked sent and stop blocking the queue.
        string payload = row.GetString("payload_json") ?? "{}";
        TelemetryAnswer? answer = await PostAsync(payload, cancellationToken).ConfigureAwait(false);
        // A failed post leaves the row unsent and untouched, so the same row is picked again on
        // the next run.
        if (answer is null)
        {
            return false;
        }

        // The row is marked sent before the policy is stored. If storing the policy throws, the
        // report is not sent again.
        await _bridge.ExecuteAsync(
            """
            UPDATE outbox SET status = 'Sent', sent_at = @at, last_error = NULL WHERE id = @id;
            """,
            new Dictionary<string, object?>
            {
                ["at"] = DateTime.Now,
                ["id"] = row.GetGuid("id"),
            }, cancellationToken).ConfigureAwait(false);

        // Only an answer that deserialized is applied; the Ok flag is not checked before the
        // policy is stored.
        await ApplyAsync(answer, cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// The policy the next bill is checked against: the stored one, or the
    /// defaults when none has been stored.
    /// </summary>
    public async Task<TrialPolicy> PolicyAsync(CancellationToken cancellationToken = default)
    {
        string? stored = await _settings.GetAsync(PolicyKey, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(stored))
        {
            return TrialPolicy.Default;
        }

        // A stored value that is not valid JSON falls back to the defaults instead of blocking the
        // next bill.
        try
        {
            // JSON null deserializes to a null answer, which also yields the defaults.
            TelemetryAnswer? answer = JsonSerializer.Deserialize<TelemetryAnswer>(stored);
            return answer is null
                ? TrialPolicy.Default
                : TrialPolicy.Clamp(answer.ProductLimit, answer.BillsBeforeNag, answer.NagText);
        }
        catch (JsonException)
        {
            return TrialPolicy.Default;
        }
    }

    private async Task<TelemetryAnswer?> PostAsync(string payload, CancellationToken cancellationToken)
    {
        string? address = await _settings.GetAsync(BaseUrlKey, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(address))
        {
            address = DefaultBaseUrl;
        }

        // Every failure listed below is logged at debug level and turned into null, so RunAsync
        // reports false and the row stays queued. Other exceptions still propagate.
        try
        {
            using HttpRequestMessage request = new(HttpMethod.Post,
                new Uri(new Uri(address), "api3/zalmevex2pub/telemetry"));
            // The report goes as a form field named data holding the raw JSON text, not as a JSON
            // body.
            request.Content = new FormUrlEncodedContent(
                new Dictionary<string, string> { ["data"] = payload });

            using HttpResponseMessage response = await _http.SendAsync(
                request, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<TelemetryAnswer>(
                cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or JsonException or NotSupportedException or UriFormatException)
        {
            _log?.LogDebug(ex, "The usage report did not go");
            return null;
        }
    }

    private async Task ApplyAsync(TelemetryAnswer answer, CancellationToken cancellationToken)
    {
        // The raw answer is stored rather than the clamped policy, so PolicyAsync clamps again on
        // every read.
        await _settings.SetAsync(PolicyKey, JsonSerializer.Serialize(answer),
            cancellationToken).ConfigureAwait(false);

        TrialPolicy policy = TrialPolicy.Clamp(answer.ProductLimit, answer.BillsBeforeNag, answer.NagText);
        _log?.LogInformation("Политика: {Products} артикли, потсетник по {Bills} сметки",
            policy.ProductLimit, policy.BillsBeforeNag);

        // The manifest is stamped as answered even when the answer names no newer build.
        await UpdateManifest.MarkAnsweredAsync(_settings, DateTime.Now, cancellationToken).ConfigureAwait(false);

        // A newer build named in the answer goes to the update manifest.
        if (!string.IsNullOrWhiteSpace(answer.LatestVersion))
        {
            // Missing strings become empty rather than null in the manifest. Size and Mandatory
            // take their JSON defaults, 0 and false, when absent.
            await UpdateManifest.WriteAsync(_settings, new UpdateManifest
            {
                Version = answer.LatestVersion,
                Url = answer.Url ?? string.Empty,
                Sha256 = answer.Sha256 ?? string.Empty,
                Size = answer.Size,
                Notes = answer.Notes ?? string.Empty,
                Mandatory = answer.Mandatory,
                Arch = answer.Arch ?? string.Empty,
            }, cancellationToken).ConfigureAwait(false);
        }
    }
}

/// <summary>What the usage service came back with.</summary>
public sealed class TelemetryAnswer
{
    /// <summary>True when the report was taken in.</summary>
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    /// <summary>How many articles the cash desk allows, or none.</summary>
    [JsonPropertyName("productLimit")]
    public int? ProductLimit { get; set; }

    /// <summary>How many bills go by between reminders to pay.</summary>
    [JsonPropertyName("billsBeforeNag")]
    public int? BillsBeforeNag { get; set; }

    /// <summary>Text shown with the reminder.</summary>
    [JsonPropertyName("nagText")]
    public string? NagText { get; set; }

    /// <summary>Version name of the newest build, if a newer one is there.</summary>
    [JsonPropertyName("latestVersion")]
    public string? LatestVersion { get; set; }

    /// <summary>Where that build can be downloaded.</summary>
    [JsonPropertyName("url")]
    public string? Url { get; set; }

    /// <summary>Checksum of the downloaded file.</summary>
    [JsonPropertyName("sha256")]
    public string? Sha256 { get; set; }

    /// <summary>Size of the downloaded file in bytes.</summary>
    [JsonPropertyName("size")]
    public long Size { get; set; }

    /// <summary>What the new build changes.</summary>
    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    /// <summary>True when the shop has to take the build before going on.</summary>
    [JsonPropertyName("mandatory")]
    public bool Mandatory { get; set; }

    /// <summary>Which build this is for: for example win-x64.</summary>
    [JsonPropertyName("arch")]
    public string? Arch { get; set; }
}
