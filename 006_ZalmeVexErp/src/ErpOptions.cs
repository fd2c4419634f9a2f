namespace ZalmeVex.Erp;

/// <summary>ERP yordamchi dasturining ulanish va vazifa sozlamalari.</summary>
public sealed class ErpOptions
{
    /// <summary>Sozlamalar bazasidagi kalitlar (<see cref="LoadAsync"/> o'qiydi).</summary>
    public const string BaseUrlKey = "erp.base_url";
    public const string KeyKey = "erp.key";
    public const string ConnectedAtKey = "erp.connected_at";
    public const string PullMinutesKey = "erp.pull_minutes";

    /// <summary>
    /// Volatile so a loop on another thread sees a reload's new reference. Each setter swaps the
    /// whole string at once.
    /// </summary>
    private volatile string _baseUrl = string.Empty;
    private volatile string _key = string.Empty;

    /// <summary>ERP manzili (masalan «http://192.168.1.10:8081»).</summary>
    public string BaseUrl
    {
        get => _baseUrl;
        set => _baseUrl = (value ?? string.Empty).Trim().TrimEnd('/');
    }

    /// <summary>Ulash kaliti (Authorization: Bearer). Sir — jurnalga chiqarilmaydi.</summary>
    public string Key
    {
        get => _key;
        set => _key = value ?? string.Empty;
    }

    /// <summary>Biriktirilgan ERP do'kon kodi.</summary>
    public string TillId { get; set; } = string.Empty;

    /// <summary>Ilova versiyasi.</summary>
    public string AppVersion { get; set; } = string.Empty;

    /// <summary>Zakaz qabul qilish aylanishi davri (standart: 5 daqiqa).</summary>
    public TimeSpan PullInterval { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>Manzil va kalit to'liqmi.</summary>
    public bool IsConfigured => BaseUrl.Length > 0 && Key.Length > 0;

    /// <summary>Shifrlanmagan HTTP ulanishga ruxsat.</summary>
    public bool AllowHttp { get; set; }

    /// <summary>Sozlamalardagi qiymatlarni yuklaydi.</summary>
    public async Task LoadAsync(Core.Ports.ISettingsStore settings, CancellationToken cancellationToken = default)
    {
        // Fails before any field changes, so a null store leaves earlier values intact.
        ArgumentNullException.ThrowIfNull(settings);
        // A missing setting becomes empty, which makes IsConfigured false rather than failing.
        BaseUrl = await settings.GetAsync(BaseUrlKey, cancellationToken).ConfigureAwait(false) ?? string.Empty;
        Key = await settings.GetAsync(KeyKey, cancellationToken).ConfigureAwait(false) ?? string.Empty;
        // Only the exact string "1" enables plain HTTP. A missing value, "true" or " 1" all leave
        // it disabled.
        AllowHttp = (await settings.GetAsync("network.allowHttp", cancellationToken).ConfigureAwait(false)) == "1";
        var minutes = await settings.GetAsync(PullMinutesKey, cancellationToken).ConfigureAwait(false);
        // Only a positive whole number replaces the interval. A missing, non-numeric, zero or
        // negative value keeps the previous one, which is 5 minutes on first load. For example,
        // "15" gives 15 minutes.
        if (int.TryParse(minutes, out var m) && m > 0)
        {
            PullInterval = TimeSpan.FromMinutes(m);
        }
    }
}

/// <summary>ERP soliq guruhi (QQS) kodlari.</summary>
public static class ErpVat
{
    /// <summary>Guruh kodini normallashtiradi (kirill harflari ham qabul qilinadi); noma'lum bo'lsa bo'sh satr.</summary>
    public static string Normalize(string? group) => (group ?? string.Empty).Trim().ToUpperInvariant() switch
    {
        "A" or "А" => "A",
        "B" or "Б" => "B",
        "V" or "В" => "V",
        "G" or "Г" => "G",
        _ => string.Empty,
    };

    /// <summary>Tanilgan guruh (A/B/V/G) mi.</summary>
    public static bool IsKnown(string? group) => Normalize(group).Length > 0;

    /// <summary>Stavka foizning yuzdan birlarida (B=500, V=1000, G=0, qolganlari 1800).</summary>
    public static int RateOf(string? group) => Normalize(group) switch
    {
        "B" => 500,
        "V" => 1000,
        "G" => 0,
        _ => 1800,
    };
}
