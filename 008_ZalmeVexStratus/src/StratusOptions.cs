namespace ZalmeVex.Stratus;

// Stratus integration settings. A POS is connected when its active endpoint has a base URL and an API key.
public sealed class StratusOptions
{
    public const string BaseUrlKey = "stratus.baseUrl";
    public const string ApiKeyKey = "stratus.apiKey";
    public const string PosIdKey = "stratus.posId";
    public const string TestBaseUrlKey = "stratus.test.baseUrl";
    public const string TestApiKeyKey = "stratus.test.apiKey";
    public const string TestPosIdKey = "stratus.test.posId";
    public const string UseTestKey = "stratus.useTest";
    public const string ConnectedAtKey = "stratus.connectedAt";
    public const string SyncMinutesKey = "stratus.syncMinutes";

    /// <summary>
    /// Flipping this redirects BaseUrl, ApiKey, PosId and IsConfigured at once, since they all read
    /// through Active.
    /// </summary>
    public bool UseTest { get; set; }
    public bool AllowHttp { get; set; }

    // The endpoint every call goes to: the test server when UseTest is set, production otherwise.
    public StratusEndpoint Active => UseTest ? Test : Production;

    /// <summary>
    /// Reads and writes go to whichever endpoint is active now; a setter called while UseTest is on
    /// changes the test endpoint, not production.
    /// </summary>
    public string BaseUrl
    {
        get => Active.BaseUrl;
        set => Active.BaseUrl = value;
    }

    public string ApiKey
    {
        get => Active.ApiKey;
        set => Active.ApiKey = value;
    }

    public long PosId
    {
        get => Active.PosId;
        set => Active.PosId = value;
    }

    public int SchemaVersion { get; set; }
    public bool IsConfigured => Active.IsConfigured;
    public string EnvironmentName => UseTest ? "Тест" : "Продукција";

    public StratusEndpoint Production { get; } = new();
    public StratusEndpoint Test { get; } = new();

    public string MachineId { get; set; } = string.Empty;
    public string MachineName { get; set; } = Environment.MachineName;
    public string AppVersion { get; set; } = "0.0";
    public string Role { get; set; } = "Standalone";
    public string UpdateChannel { get; set; } = "production";
    /// <summary>
    /// Defaults to 15 minutes; separate from StratusPlanCheck.Interval.
    /// </summary>
    public TimeSpan SyncInterval { get; set; } = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Reads both endpoints, the test switch, plain-http permission (<c>network.allowHttp</c> = "1", as
    /// for the ERP) and the sync interval from the settings rows. A missing row leaves the field empty.
    /// </summary>
    public async Task LoadAsync(ZalmeVex.Core.Ports.ISettingsStore settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        async Task<string> Read(string key) => (await settings.GetAsync(key, cancellationToken).ConfigureAwait(false) ?? string.Empty).Trim();
        Production.BaseUrl = await Read(BaseUrlKey).ConfigureAwait(false);
        Production.ApiKey = await Read(ApiKeyKey).ConfigureAwait(false);
        Production.PosId = long.TryParse(await Read(PosIdKey).ConfigureAwait(false), out var pos) ? pos : 0;
        Test.BaseUrl = await Read(TestBaseUrlKey).ConfigureAwait(false);
        Test.ApiKey = await Read(TestApiKeyKey).ConfigureAwait(false);
        Test.PosId = long.TryParse(await Read(TestPosIdKey).ConfigureAwait(false), out var testPos) ? testPos : 0;
        UseTest = await Read(UseTestKey).ConfigureAwait(false) is "1" or "true";
        AllowHttp = await Read("network.allowHttp").ConfigureAwait(false) == "1";
        // Only a positive whole number of minutes replaces the interval.
        if (int.TryParse(await Read(SyncMinutesKey).ConfigureAwait(false), out var minutes) && minutes > 0)
            SyncInterval = TimeSpan.FromMinutes(minutes);
    }
}
