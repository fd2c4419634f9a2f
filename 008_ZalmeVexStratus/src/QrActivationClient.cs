using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ZalmeVex.Core.Licensing;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Stratus;

/// <summary>
/// Opens the till by showing a QR code on the screen for a phone to scan and
/// sign in to Stratus. Nothing has to be typed: the owner's phone does the
/// signing in. When done it hands back the licence string for the till.
/// </summary>
public sealed class QrActivationClient
{
    /// <summary>Where the activation site lives by default, until a test one is configured.</summary>
    public const string DefaultPortalAddress = "https://activation.example/a/";

    /// <summary>The setting that points the codes at a test site.</summary>
    public const string PortalAddressKey = "activation.portalAddress";

    private readonly HttpClient _http;
    private readonly ISettingsStore _settings;
    private readonly DesktopLicenceGate _gate;
    private readonly string _tillId;
    private readonly string _pcHash;
    private readonly ILogger<QrActivationClient>? _log;

    public QrActivationClient(
        HttpClient http, ISettingsStore settings, DesktopLicenceGate gate,
        Guid tillId, string pcHash, ILogger<QrActivationClient>? log = null)
    {
        _http = http;
        _settings = settings;
        _gate = gate;
        // The id is kept as its string form because it goes into the form as text.
        _tillId = tillId.ToString();
        _pcHash = pcHash;
        _log = log;
    }

    /// <summary>
    /// Starts an activation and returns the first code to display, and how often
    /// to ask for the answer afterwards. A reason is returned when that is not
    /// possible, to put on the screen in plain words.
    /// </summary>
    public async Task<(QrActivationOffer? Offer, string Error)> StartAsync(
        CancellationToken cancellationToken = default)
    {
        var form = new Dictionary<string, string>
        {
            ["installId"] = await _gate.InstallIdAsync(cancellationToken).ConfigureAwait(false),
            ["pcHash"] = _pcHash,
            ["tillId"] = _tillId,
            ["pcName"] = Cut(Environment.MachineName, 60),
            ["os"] = Cut(System.Runtime.InteropServices.RuntimeInformation.OSDescription, 40),
            ["appVersion"] = Core.Application.AppBuild.Version,
        };

        // A null answer means the call never got through or could not be read, as against Stratus
        // answering with a refusal.
        var answer = await PostAsync<QrActivationStartResponse>("start", form, cancellationToken).ConfigureAwait(false);
        if (answer is null)
            return (null, "Касата не може да стигне до Stratus. Проверете дали има интернет, па обидете се пак.");

        // Secret and QrId are both needed later, for polling and for the code's address, so an
        // answer missing either is treated as a refusal.
        if (!answer.Success || string.IsNullOrWhiteSpace(answer.Secret) || string.IsNullOrWhiteSpace(answer.QrId))
            return (null, string.IsNullOrWhiteSpace(answer.Message)
                ? "Автоматското активирање сега не е можно. Обидете се пак за неколку минути."
                : answer.Message);

        var testPortal = await TestPortalAsync(cancellationToken).ConfigureAwait(false);
        // The poll interval is held between 2 and 10 seconds whatever Stratus asks; for example 0
        // becomes 2 and 30 becomes 10.
        return (new QrActivationOffer(answer.Secret!, Code(answer.QrId!, answer.Code, answer.Url, answer.ExpiresIn, testPortal),
            Math.Clamp(answer.Poll, 2, 10)), string.Empty);
    }

    /// <summary>Asks whether the code has been scanned and signed in yet.</summary>
    public async Task<QrActivationPoll?> PollAsync(string secret, CancellationToken cancellationToken = default)
    {
        var answer = await PostAsync<QrActivationPollResponse>("poll",
            new Dictionary<string, string> { ["secret"] = secret }, cancellationToken).ConfigureAwait(false);
        if (answer is null || !answer.Success) return null;
        // The test site is read on every poll, so a change to the setting shows up on the next
        // code without starting again.
        var testPortal = await TestPortalAsync(cancellationToken).ConfigureAwait(false);

        // Any state not listed, or a "waiting" without an id or a "done" without a licence, gives
        // null, the same as a failed call.
        return answer.State switch
        {
            "waiting" when !string.IsNullOrWhiteSpace(answer.QrId) =>
                new QrActivationPoll(QrActivationState.Waiting,
                    Code(answer.QrId!, answer.Code, answer.Url, answer.ExpiresIn, testPortal)),
            "scanned" => new QrActivationPoll(QrActivationState.Scanned, By: answer.By),
            "done" when !string.IsNullOrWhiteSpace(answer.Licence) =>
                new QrActivationPoll(QrActivationState.Done, Licence: answer.Licence!.Trim()),
            "expired" => new QrActivationPoll(QrActivationState.Expired),
            _ => null,
        };
    }

    /// <summary>Stops waiting, when this place goes back and does it another way.</summary>
    public Task CancelAsync(string secret, CancellationToken cancellationToken = default) =>
        PostAsync<QrActivationPollResponse>("cancel",
            new Dictionary<string, string> { ["secret"] = secret }, cancellationToken);

    /// <summary>
    /// Expiry is held between 0 and 120 seconds; a missing or negative value gives a code that has
    /// already run out.
    /// </summary>
    private static QrActivationCode Code(string qrId, string? code, string? url, int expiresIn, string? testPortal) =>
        new(qrId, code ?? string.Empty, PortalUrl(url, qrId, testPortal), TimeSpan.FromSeconds(Math.Clamp(expiresIn, 0, 120)));

    /// <summary>
    /// Where the code leads, taken from what Stratus gave. A test site, set on
    /// this till, wins over that; anything that is not a proper address falls
    /// back to the default.
    /// </summary>
    public static string PortalUrl(string? url, string qrId, string? testPortal = null)
    {
        // The id is escaped because it becomes the last part of a path.
        var route = Uri.EscapeDataString(qrId);

        // A test site may be plain http, unlike the address Stratus gives, because it is set on
        // this till by hand.
        if (Uri.TryCreate(testPortal?.Trim(), UriKind.Absolute, out var tested)
            && (tested.Scheme == Uri.UriSchemeHttps || tested.Scheme == Uri.UriSchemeHttp))
        {
            var base_ = tested.ToString();
            return (base_.EndsWith('/') ? base_ : base_ + "/") + route;
        }

        // An address from Stratus is used as it stands, without the id added, and only over https
        // or to this machine; anything else gets the default with the id added.
        return Uri.TryCreate(url, UriKind.Absolute, out var given)
            && (given.Scheme == Uri.UriSchemeHttps || given.IsLoopback)
                ? given.ToString()
                : DefaultPortalAddress + route;
    }

    private async Task<string?> TestPortalAsync(CancellationToken cancellationToken) =>
        await _settings.GetAsync(PortalAddressKey, cancellationToken).ConfigureAwait(false);

    private static string Cut(string? value, int length)
    {
        var clean = (value ?? string.Empty).Trim();
        return clean.Length <= length ? clean : clean[..length];
    }

    private async Task<T?> PostAsync<T>(string call, Dictionary<string, string> form, CancellationToken cancellationToken)
        where T : class
    {
        var baseUrl = await _settings.GetAsync("telemetry.baseUrl", cancellationToken).ConfigureAwait(false);
        // The activation calls go to the same cloud address the telemetry uses.
        var baseAddress = string.IsNullOrWhiteSpace(baseUrl) ? "https://cloud.example/" : baseUrl!;

        try
        {
            // The relative path has no leading slash, so it is added after any path the base
            // address already has, as long as that ends in a slash.
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(baseAddress), "api3/galreropair/" + call));
            request.Content = new FormUrlEncodedContent(form);
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<T>(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException or UriFormatException)
        {
            _log?.LogDebug(ex, "The QR activation call {Call} did not go", call);
            return null;
        }
    }
}
