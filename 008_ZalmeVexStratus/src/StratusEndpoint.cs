namespace ZalmeVex.Stratus;

// One Stratus server (production or test). It is usable once it has a base URL and an API key.
public sealed class StratusEndpoint
{
    /// <summary>
    /// Kept per endpoint, so switching between production and test also switches the till id sent
    /// with each call.
    /// </summary>
    public long PosId { get; set; }
    public bool IsConfigured => !string.IsNullOrWhiteSpace(BaseUrl) && !string.IsNullOrWhiteSpace(ApiKey);
    public string BaseUrl { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;
}
