/*
 * Verifies this till's desktop licence against the licensing server. RunAsync reads the stored
 * grant, both as raw text and parsed, from the gate. AskAsync then posts that text as a form, with
 * the install, till, PC-hash and fiscal-serial identifiers. RunAsync maps the JSON answer to an
 * outcome and a message for the user. A "valid" answer counts only once the gate accepts its
 * signed payload, and "notLicensed" makes the gate record the refusal. Anything else, including
 * transport failures that AskAsync turns into null, gives NoAnswer.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using ZalmeVex.Core.Licensing;
using ZalmeVex.Core.Ports;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ZalmeVex.Stratus;

/// <summary>
///     Periodic + on-startup desktop-licence verification for this cash register. The client asks Stratus
///     (sending licence + installId + tillId + PC hash + fiscal serial) and stores the signed grant it returns.
/// </summary>
public sealed class DesktopLicenceCheck
{
    /// <summary>
    /// Settings key of the fiscal serial sent with each request; when it is not set, an empty
    /// string is sent instead.
    /// </summary>
    private const string FiscalSerialKey = "fiscal.serial";

    private readonly HttpClient _http;
    private readonly ISettingsStore _settings;
    private readonly DesktopLicenceGate _gate;
    private readonly string _tillId;
    private readonly string _pcHash;
    private readonly ILogger<DesktopLicenceCheck>? _log;

    public DesktopLicenceCheck(HttpClient http, ISettingsStore settings, DesktopLicenceGate gate,
        Guid tillId, string pcHash, ILogger<DesktopLicenceCheck>? log = null)
    {
        _http = http;
        _settings = settings;
        _gate = gate;
        // The Guid is turned into a string once here and reused in every request and log line.
        _tillId = tillId.ToString();
        _pcHash = pcHash;
        _log = log;
    }

    public async Task<(LicenceCheckOutcome Outcome, string Message)> RunAsync(CancellationToken cancellationToken = default)
    {
        var text = await _gate.ReadGrantTextAsync(cancellationToken).ConfigureAwait(false);
        // Both the parsed grant and the raw text must be present: the text is what gets sent,
        // while the parsed grant only proves a licence was entered.
        if (await _gate.ReadGrantAsync(cancellationToken).ConfigureAwait(false) is null || string.IsNullOrWhiteSpace(text))
            return (LicenceCheckOutcome.NoAnswer, "Внесете ја лиценцата на касата.");

        var answer = await AskAsync(text, cancellationToken).ConfigureAwait(false);
        // A null answer means AskAsync failed; a reply counts here only when Success is set and
        // State is exactly "valid".
        if (answer is not null && answer.Success && answer.State == "valid")
        {
            // If the signed payload does not verify, the result is NoAnswer rather than
            // NotLicensed, so a bad reply is not treated as a refusal.
            if (await _gate.AcceptAsync(answer.Payload, answer.Signature, cancellationToken).ConfigureAwait(false))
                return (LicenceCheckOutcome.Valid, string.Empty);
            _log?.LogError("Stratus answered with a desktop licence that does not verify for till {Till}", _tillId);
            return (LicenceCheckOutcome.NoAnswer, "Добиената лиценца не може да се провери.");
        }

        if (answer is not null && answer.Success && answer.State == "notLicensed")
        {
            _log?.LogWarning("Stratus: the desktop licence of this till does not hold ({Message})", answer.Message);
            await _gate.RefusedAsync(cancellationToken).ConfigureAwait(false);
            // The server's own message is preferred; the fixed text is used only when it is blank.
            return (LicenceCheckOutcome.NotLicensed, string.IsNullOrWhiteSpace(answer.Message) ? "Лиценцата не важи." : answer.Message);
        }

        // unanswered — Stratus down or no network.
        return (LicenceCheckOutcome.NoAnswer, "Серверот за лиценци не одговори. Проверете дали касата има интернет.");
    }

    /// <summary>
    /// Spacing between repeated checks: four hours.
    /// </summary>
    public static readonly TimeSpan Interval = TimeSpan.FromHours(4);

    private async Task<StratusLicenceResponse?> AskAsync(string licenceText, CancellationToken cancellationToken)
    {
        // Base URL comes from the telemetry setting and falls back to a fixed default when blank.
        var baseUrl = await _settings.GetAsync("telemetry.baseUrl", cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(baseUrl)) baseUrl = "https://licensing.example/";
        try
        {
            var form = new Dictionary<string, string>
            {
                // the licence text travels form-encoded in the request body
                ["licence"] = licenceText.Trim(),
                ["installId"] = await _gate.InstallIdAsync(cancellationToken).ConfigureAwait(false),
                ["tillId"] = _tillId,
                ["pcHash"] = _pcHash,
                ["fiscalSerial"] = await _settings.GetAsync(FiscalSerialKey, cancellationToken).ConfigureAwait(false) ?? string.Empty,
                ["appVersion"] = ZalmeVex.Core.Application.AppBuild.Version,
            };
            // Uri(Uri, string) resolves the path relative to the base, so a base without a
            // trailing slash loses its last segment: a base ending in "/v1" becomes
            // ".../api3/...", not ".../v1/api3/...".
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(baseUrl), "api3/zalmevex2desk/licence"))
            {
                Content = new FormUrlEncodedContent(form),
            };
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // A non-success status throws HttpRequestException, which the filter below turns into
            // a null answer.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<StratusLicenceResponse>(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException or UriFormatException)
        {
            // Only the listed exception types become null; TaskCanceledException covers both
            // timeouts and caller cancellation, so both read as no answer, while other exceptions
            // reach the caller.
            _log?.LogDebug(ex, "The desktop licence check did not go");
            return null;
        }
    }
}
