using System.Linq;
using System.Net.Http;
using System.Text.Json;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Stratus;

/// <summary>
/// Asks whether a newer build is out.
///
/// A register that has Stratus set up and is not on the Erp backend asks
/// through StratusClient on its update channel. Every other register asks
/// the public endpoint without a login. Either way the answer is remembered
/// through UpdateManifest.WriteAsync.
/// </summary>
public sealed class UpdateQuestion
{
    /// <summary>The channel the public question asks about.</summary>
    public const string FreeChannel = "free";

    private readonly StratusClient? _client;
    private readonly StratusOptions? _options;
    private readonly BackendSelection? _backend;
    private readonly ISettingsStore _settings;
    private readonly HttpClient _http;

    /// <summary>
    /// Sets up the question. The client may be null: a shop with no Stratus
    /// falls through to the public route.
    /// </summary>
    public UpdateQuestion(StratusClient? client, StratusOptions? options,
        BackendSelection? backend, ISettingsStore settings, HttpClient http)
    {
        _client = client;
        _options = options;
        _backend = backend;
        _settings = settings;
        _http = http;
    }

    /// <summary>
    /// Asks the one this register is allowed to ask, and remembers the
    /// answer. False when no answer came or it was not a success: the
    /// manifest then keeps what it had.
    /// </summary>
    public async Task<bool> AskAsync(CancellationToken cancellationToken = default)
    {
        // The Stratus client is used only when all three conditions hold. A null backend counts as
        // not Erp, so a register with no backend selection still asks Stratus if it is configured.
        StratusUpdateResponse? answer = _client is { } && _options is { IsConfigured: true } && _backend?.IsErp != true
            ? await _client.GetLatestUpdateAsync(_options.UpdateChannel, AppBuild.Version,
                UpdateService.Arch, cancellationToken).ConfigureAwait(false)
            : await AskPublicAsync(cancellationToken).ConfigureAwait(false);

        // A null answer and an answer with Success false are treated alike: the manifest is not
        // touched and the check is not stamped as answered.
        if (answer is not { Success: true })
        {
            return false;
        }

        await RememberAsync(_settings, answer, cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// The same question, put to the public endpoint as a plain GET without
    /// a login. The address is the one telemetry reports to. Null when the
    /// status code is not a success.
    /// </summary>
    private async Task<StratusUpdateResponse?> AskPublicAsync(CancellationToken cancellationToken)
    {
        string? address = await _settings.GetAsync(
            TelemetryUploader.BaseUrlKey, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(address))
        {
            address = TelemetryUploader.DefaultBaseUrl;
        }

        // Each key and value is escaped separately. For example, version 1.2 and arch win-x64 give
        // channel=free&currentVersion=1.2&arch=win-x64.
        string query = string.Join('&', new Dictionary<string, string>
        {
            ["channel"] = FreeChannel,
            ["currentVersion"] = AppBuild.Version,
            ["arch"] = UpdateService.Arch,
        }.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));

        // A trailing slash is added first. Without it, relative resolution would drop the last
        // path segment of a base address such as host/base.
        Uri target = new(new Uri(address.EndsWith('/') ? address : address + "/"),
            "api3/zalmevex2pub/latestUpdate?" + query);
        using HttpResponseMessage response = await _http
            .GetAsync(target, cancellationToken).ConfigureAwait(false);
        // A non-success status yields null. A network failure or bad JSON here throws out of
        // AskAsync, unlike the telemetry post.
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        await using Stream body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        return await JsonSerializer.DeserializeAsync<StratusUpdateResponse>(body,
            cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes what the answer says into the update manifest, then stamps
    /// that the question was answered.
    /// </summary>
    public static async Task RememberAsync(ISettingsStore settings,
        StratusUpdateResponse answer, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(answer);

        // An answer without a version leaves the existing manifest as it was, but the check below
        // is still stamped.
        if (!string.IsNullOrWhiteSpace(answer.Version))
        {
            await UpdateManifest.WriteAsync(settings, new UpdateManifest
            {
                Version = answer.Version,
                Url = answer.Url,
                Sha256 = answer.Sha256,
                Size = answer.Size,
                Notes = answer.Notes,
                Mandatory = answer.Mandatory,
                Arch = string.IsNullOrWhiteSpace(answer.Arch) ? UpdateService.Arch : answer.Arch,
            }, cancellationToken).ConfigureAwait(false);
        }

        await UpdateManifest.MarkAnsweredAsync(settings, DateTime.Now, cancellationToken)
            .ConfigureAwait(false);
    }
}
