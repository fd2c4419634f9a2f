using System.Text.Json;
using System.Text.Json.Serialization;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Web.Till;

/// <summary>The till's pairing record (<c>client-config.json</c> in the data
/// directory): where the master lives, the device id and token it issued,
/// and the display name.</summary>
public sealed class ClientConfig
{
    public string MasterUrl { get; set; } = string.Empty;

    /// <summary>The bearer token in the clear. Only ever held in memory —
    /// <see cref="Load"/> unprotects it, <see cref="Save"/> protects it;
    /// the file on disk carries the protected form.</summary>
    public string Token { get; set; } = string.Empty;

    public Guid DeviceId { get; set; }

    /// <summary>The fiscal name this till serves as ("Каса 2").</summary>
    public string Name { get; set; } = "Каса 2";

    /// <summary>The master's display name.</summary>
    public string MasterName { get; set; } = string.Empty;

    /// <summary>The master's TLS certificate pin.</summary>
    public string? Thumbprint { get; set; }

    /// <summary>The master URL, always ending in a slash.</summary>
    [JsonIgnore]
    public Uri Master => new(MasterUrl.EndsWith('/') ? MasterUrl : MasterUrl + "/");

    /// <summary>
    /// The N format gives 32 hex digits without hyphens, so the result is "till:" followed by those
    /// 32 characters.
    /// </summary>
    [JsonIgnore]
    public string Device => $"till:{DeviceId:N}";

    // Web defaults: camelCase names on disk.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>Reads the pairing file, unprotecting the token with the
    /// given protector. Null when there is no file or no master URL.</summary>
    public static ClientConfig? Load(string path, ISecretProtector protector)
    {
        if (!File.Exists(path)) return null;
        var config = JsonSerializer.Deserialize<ClientConfig>(File.ReadAllText(path), Json);
        // A file without a master URL counts as unpaired, and the protector is not called in that
        // case.
        if (config is null || config.MasterUrl.Length == 0) return null;
        config.Token = protector.Unprotect(config.Token);
        return config;
    }

    public void Save(string path, ISecretProtector protector)
    {
        // The ! assumes the path has a directory part; a bare root path would give null here.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Save builds a separate copy so this instance keeps the token in the clear; protecting it
        // in place would hand callers the protected form.
        var onDisk = new ClientConfig
        {
            MasterUrl = MasterUrl,
            Token = protector.Protect(Token),
            DeviceId = DeviceId,
            Name = Name,
            MasterName = MasterName,
            Thumbprint = Thumbprint
        };
        File.WriteAllText(path, JsonSerializer.Serialize(onDisk, Json));
    }
}
