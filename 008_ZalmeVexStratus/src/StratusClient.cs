using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace ZalmeVex.Stratus;

/// <summary>
/// Talks to Stratus, the back office: every call is a form POST to
/// <c>{BaseUrl}/api3/galrero/{call}</c> carrying the session token and the till's identity, and every
/// answer is JSON with <c>success</c>, <c>errC</c> and <c>errD</c>. A call returns <c>null</c> when
/// Stratus could not be reached (or the till is not connected) and keeps the reason in
/// <see cref="LastError"/>; a refusal comes back as a reply with <c>Success</c> false.
/// </summary>
public sealed class StratusClient
{
    private readonly HttpClient _http;
    private readonly StratusOptions _options;
    private readonly ILogger<StratusClient>? _log;
    private readonly SemaphoreSlim _tokenLock = new(1, 1);
    private string _token = string.Empty;
    private string _tokenFor = string.Empty;

    public StratusClient(HttpClient http, StratusOptions options, ILogger<StratusClient>? log = null)
    {
        _http = http;
        _options = options;
        _log = log;
    }

    /// <summary>Why the last call did not succeed; empty after a call that did.</summary>
    public string LastError { get; private set; } = string.Empty;

    /// <summary>The options this client reads its address, key and till id from.</summary>
    public StratusOptions Options => _options;

    /// <summary>Signs in with the API key; the token is kept for the calls that follow.</summary>
    public Task<StratusTokenResponse?> GetTokenAsync(CancellationToken cancellationToken = default)
        => SendAsync<StratusTokenResponse>("getToken", new() { ["apiKey"] = _options.ApiKey }, cancellationToken);

    public Task<StratusConfigResponse?> GetConfigAsync(CancellationToken cancellationToken = default)
        => CallAsync<StratusConfigResponse>("getConfig", [], cancellationToken);

    public Task<StratusTimeResponse?> GetTimeAsync(CancellationToken cancellationToken = default)
        => CallAsync<StratusTimeResponse>("getTime", [], cancellationToken);

    public Task<StratusGroupListResponse?> GetGroupsAsync(string cursor, CancellationToken cancellationToken = default)
        => CallAsync<StratusGroupListResponse>("getGroups", Cursor(cursor), cancellationToken);

    public Task<StratusProductListResponse?> GetProductsAsync(string cursor, int limit, CancellationToken cancellationToken = default)
    {
        var form = Cursor(cursor);
        form["limit"] = limit.ToString(CultureInfo.InvariantCulture);
        return CallAsync<StratusProductListResponse>("getProducts", form, cancellationToken);
    }

    public Task<StratusBarcodeListResponse?> GetBarcodesAsync(string cursor, CancellationToken cancellationToken = default)
        => CallAsync<StratusBarcodeListResponse>("getBarcodes", Cursor(cursor), cancellationToken);

    public Task<StratusUserListResponse?> GetUsersAsync(string cursor, CancellationToken cancellationToken = default)
        => CallAsync<StratusUserListResponse>("getUsers", Cursor(cursor), cancellationToken);

    public Task<StratusCustomerListResponse?> GetCustomersAsync(string cursor, CancellationToken cancellationToken = default)
        => CallAsync<StratusCustomerListResponse>("getCustomers", Cursor(cursor), cancellationToken);

    public Task<StratusStockListResponse?> GetStockAsync(CancellationToken cancellationToken = default)
        => CallAsync<StratusStockListResponse>("getStock", [], cancellationToken);

    public Task<StratusPriceRuleListResponse?> GetPriceRulesAsync(string cursor, CancellationToken cancellationToken = default)
        => CallAsync<StratusPriceRuleListResponse>("getPriceRules", Cursor(cursor), cancellationToken);

    /// <summary>Offers the till's own happy hours; Stratus takes them only while it holds none.</summary>
    public Task<StratusPriceRuleOfferResponse?> OfferPriceRulesAsync(List<StratusPriceRule> rules, CancellationToken cancellationToken = default)
        => CallAsync<StratusPriceRuleOfferResponse>("offerPriceRules", new() { ["rules"] = JsonSerializer.Serialize(rules) }, cancellationToken);

    public Task<StratusModifierListResponse?> GetModifiersAsync(CancellationToken cancellationToken = default)
        => CallAsync<StratusModifierListResponse>("getModifiers", [], cancellationToken);

    public Task<StratusStationListResponse?> GetStationsAsync(CancellationToken cancellationToken = default)
        => CallAsync<StratusStationListResponse>("getStations", [], cancellationToken);

    public Task<StratusInvoiceHeaderResponse?> GetInvoiceHeaderAsync(CancellationToken cancellationToken = default)
        => CallAsync<StratusInvoiceHeaderResponse>("getInvoiceHeader", [], cancellationToken);

    /// <summary>The guest-screen pictures: ids and hashes only.</summary>
    public Task<StratusGuestPictureResponse?> GetGuestPromotionsAsync(CancellationToken cancellationToken = default)
        => CallAsync<StratusGuestPictureResponse>("getGuestPictures", [], cancellationToken);

    /// <summary>One guest-screen picture with its content.</summary>
    public Task<StratusGuestPictureResponse?> GetGuestPromotionAsync(long id, CancellationToken cancellationToken = default)
        => CallAsync<StratusGuestPictureResponse>("getGuestPicture", new() { ["id"] = id.ToString(CultureInfo.InvariantCulture) }, cancellationToken);

    /// <summary>The product pictures changed since the cursor.</summary>
    public Task<StratusButtonImageListResponse?> GetButtonImagesAsync(string cursor, CancellationToken cancellationToken = default)
        => CallAsync<StratusButtonImageListResponse>("getButtonImages", Cursor(cursor), cancellationToken);

    /// <summary>The contents of the named product pictures.</summary>
    public Task<StratusButtonImageDataResponse?> GetButtonImageDataAsync(IEnumerable<long> ids, CancellationToken cancellationToken = default)
        => CallAsync<StratusButtonImageDataResponse>("getButtonImageData",
            new() { ["ids"] = string.Join(',', ids.Select(id => id.ToString(CultureInfo.InvariantCulture))) }, cancellationToken);

    public Task<StratusFloorPlanResponse?> GetFloorPlanAsync(CancellationToken cancellationToken = default)
        => CallAsync<StratusFloorPlanResponse>("getFloorPlan", [], cancellationToken);

    public Task<StratusFloorImageResponse?> GetFloorImageAsync(string name, CancellationToken cancellationToken = default)
        => CallAsync<StratusFloorImageResponse>("getFloorImage", new() { ["name"] = name }, cancellationToken);

    /// <summary>Publishes the QR menu; the answer names the pictures Stratus does not hold yet.</summary>
    public Task<StratusQrMenuResponse?> PutQrMenuAsync(string json, string hash, CancellationToken cancellationToken = default)
        => CallAsync<StratusQrMenuResponse>("putQrMenu", new() { ["menu"] = json, ["hash"] = hash }, cancellationToken);

    public Task<StratusResponseEcho?> PutQrPictureAsync(string sha1, byte[] bytes, CancellationToken cancellationToken = default)
        => CallAsync<StratusResponseEcho>("putQrPicture", new() { ["sha1"] = sha1, ["content"] = Convert.ToBase64String(bytes) }, cancellationToken);

    public Task<StratusQrOrdersResponse?> GetQrOrdersAsync(CancellationToken cancellationToken = default)
        => CallAsync<StratusQrOrdersResponse>("getQrOrders", [], cancellationToken);

    /// <summary>Asks whether the ERP licence still holds for this till.</summary>
    public Task<StratusLicenceResponse?> GetLicenceAsync(long licenceId, string tillId, CancellationToken cancellationToken = default)
        => CallAsync<StratusLicenceResponse>("getLicence",
            new() { ["licenceId"] = licenceId.ToString(CultureInfo.InvariantCulture), ["tillId"] = tillId }, cancellationToken);

    /// <summary>Asks for this till's plan lease, with how many second tills join it when known.</summary>
    public Task<StratusLicenceResponse?> GetPlanLeaseAsync(string tillId, int? secondTills, CancellationToken cancellationToken = default)
    {
        var form = new Dictionary<string, string> { ["tillId"] = tillId };
        if (secondTills is int count) form["secondTills"] = count.ToString(CultureInfo.InvariantCulture);
        return CallAsync<StratusLicenceResponse>("getPlanLease", form, cancellationToken);
    }

    public Task<StratusUpdateResponse?> GetLatestUpdateAsync(string channel, string version, string arch, CancellationToken cancellationToken = default)
        => CallAsync<StratusUpdateResponse>("getLatestUpdate",
            new() { ["channel"] = channel, ["currentVersion"] = version, ["arch"] = arch }, cancellationToken);

    public Task<StratusUploadResponse?> ImportGroupsAsync(string json, CancellationToken cancellationToken = default)
        => CallAsync<StratusUploadResponse>("importGroups", new() { ["items"] = json }, cancellationToken);

    public Task<StratusUploadResponse?> ImportProductsAsync(string json, CancellationToken cancellationToken = default)
        => CallAsync<StratusUploadResponse>("importProducts", new() { ["items"] = json }, cancellationToken);

    public Task<StratusUploadResponse?> ImportUsersAsync(string json, CancellationToken cancellationToken = default)
        => CallAsync<StratusUploadResponse>("importUsers", new() { ["items"] = json }, cancellationToken);

    /// <summary>Sends outbox items of one kind (a JSON array, each with its <c>clientId</c>).</summary>
    public Task<StratusUploadResponse?> UploadAsync(string entityType, string itemsJson, CancellationToken cancellationToken = default)
        => CallAsync<StratusUploadResponse>("upload", new() { ["entityType"] = entityType, ["items"] = itemsJson }, cancellationToken);

    /// <summary>The database backups Stratus holds for this shop.</summary>
    public Task<StratusBackupListResponse?> GetBackupsAsync(CancellationToken cancellationToken = default)
        => CallAsync<StratusBackupListResponse>("getBackups", [], cancellationToken);

    /// <summary>One backup's content.</summary>
    public Task<StratusBackupResponse?> GetBackupAsync(StratusBackupInfo backup, CancellationToken cancellationToken = default)
        => CallAsync<StratusBackupResponse>("getBackup",
            new() { ["backupPosId"] = backup.PosId.ToString(CultureInfo.InvariantCulture), ["name"] = backup.Name }, cancellationToken);

    /// <summary>Keeps a copy of the till's database (a backup file) in Stratus, under its file name.</summary>
    public Task<StratusResponseEcho?> PutBackupAsync(string name, byte[] content, CancellationToken cancellationToken = default)
        => CallAsync<StratusResponseEcho>("putBackup", new() { ["name"] = name, ["content"] = Convert.ToBase64String(content) }, cancellationToken);

    /// <summary>Tells Stratus the till's LAN address; the answer names the host the phones reach it by, if Stratus gives one.</summary>
    public Task<StratusPhoneNameResponse?> SetPhoneAddressAsync(string? lanIp, CancellationToken cancellationToken = default)
        => CallAsync<StratusPhoneNameResponse>("setPhoneAddress", new() { ["lanIp"] = lanIp ?? string.Empty }, cancellationToken);

    /// <summary>Asks Stratus to sign a certificate request for the phones' host name.</summary>
    public Task<StratusPhoneNameResponse?> RequestPhoneCertificateAsync(string csrPem, CancellationToken cancellationToken = default)
        => CallAsync<StratusPhoneNameResponse>("requestPhoneCertificate", new() { ["csr"] = csrPem }, cancellationToken);

    /// <summary>The state of the requested certificate, with it once issued.</summary>
    public Task<StratusPhoneNameResponse?> GetPhoneCertificateAsync(CancellationToken cancellationToken = default)
        => CallAsync<StratusPhoneNameResponse>("getPhoneCertificate", [], cancellationToken);

    private static Dictionary<string, string> Cursor(string? cursor) => new() { ["cursor"] = cursor ?? string.Empty };

    /// <summary>
    /// A call that needs a session: signs in first when there is no token for this key, and once
    /// more when Stratus answers that the token ran out.
    /// </summary>
    private async Task<T?> CallAsync<T>(string call, Dictionary<string, string> form, CancellationToken cancellationToken)
        where T : StratusResponse
    {
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var token = await TokenAsync(attempt > 0, cancellationToken).ConfigureAwait(false);
            if (token is null) return null;
            form["token"] = token;
            var answer = await SendAsync<T>(call, form, cancellationToken).ConfigureAwait(false);
            if (answer is null || !answer.NeedsToken) return answer;
        }
        return null;
    }

    private async Task<string?> TokenAsync(bool renew, CancellationToken cancellationToken)
    {
        await _tokenLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A token belongs to one address and key; switching endpoint signs in again.
            var owner = _options.BaseUrl + "|" + _options.ApiKey;
            if (!renew && _token.Length > 0 && _tokenFor == owner) return _token;
            _token = string.Empty;
            var answer = await GetTokenAsync(cancellationToken).ConfigureAwait(false);
            if (answer is null) return null;
            if (!answer.Success || answer.Token.Length == 0)
            {
                LastError = Refusal(answer);
                return null;
            }
            _tokenFor = owner;
            return _token = answer.Token;
        }
        finally
        {
            _tokenLock.Release();
        }
    }

    private async Task<T?> SendAsync<T>(string call, Dictionary<string, string> form, CancellationToken cancellationToken)
        where T : StratusResponse
    {
        if (!_options.IsConfigured)
        {
            LastError = "Касата не е поврзана со Stratus.";
            return null;
        }
        if (!Uri.TryCreate(_options.BaseUrl.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var baseUri)
            || (baseUri.Scheme != Uri.UriSchemeHttps && !(baseUri.Scheme == Uri.UriSchemeHttp && _options.AllowHttp)))
        {
            LastError = "Адресата на Stratus не е важечка (http:// само кога е дозволено).";
            return null;
        }

        form["posId"] = _options.PosId.ToString(CultureInfo.InvariantCulture);
        form["machineId"] = _options.MachineId;
        form["machineName"] = _options.MachineName;
        form["appVersion"] = _options.AppVersion;
        form["role"] = _options.Role;
        try
        {
            using var content = new FormUrlEncodedContent(form);
            using var response = await _http.PostAsync(new Uri(baseUri, "api3/galrero/" + call), content, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                LastError = $"Stratus одговори со HTTP {(int)response.StatusCode}.";
                return null;
            }
            var answer = await response.Content.ReadFromJsonAsync<T>(cancellationToken).ConfigureAwait(false);
            if (answer is null)
            {
                LastError = "Stratus врати празен одговор.";
                return null;
            }
            LastError = answer.Success ? string.Empty : Refusal(answer);
            return answer;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or NotSupportedException
                                       || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            _log?.LogDebug(ex, "Stratus call {Call} did not go", call);
            LastError = "Stratus не одговори: " + ex.Message;
            return null;
        }
    }

    private static string Refusal(StratusResponse answer) => answer.ErrorDescription.Length > 0
        ? answer.ErrorDescription
        : $"Stratus одби (грешка {answer.ErrorCode}).";
}
