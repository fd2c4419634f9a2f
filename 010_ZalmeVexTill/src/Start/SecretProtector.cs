using System.Security.Cryptography;
using System.Text;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Till;

/// <summary>
/// Keeps a secret (the pairing token, API keys) bound to this computer: on Windows through DPAPI
/// for the local machine, elsewhere with AES-GCM under a key drawn from the machine id. A file
/// copied to another computer cannot be read there; <see cref="Unprotect"/> then gives empty.
/// </summary>
public sealed class SecretProtector : ISecretProtector
{
    private static readonly byte[] Entropy = "ZalmeVex.Till.SecretProtector"u8.ToArray();
    private readonly byte[] _key;

    private SecretProtector(byte[] key) => _key = key;

    /// <summary>The protector bound to this computer.</summary>
    public static ISecretProtector ForThisMachine() => new SecretProtector(
        SHA256.HashData(Encoding.UTF8.GetBytes(MachineId() + "|" + Encoding.UTF8.GetString(Entropy))));

    public string Protect(string plain)
    {
        var data = Encoding.UTF8.GetBytes(plain ?? string.Empty);
        if (OperatingSystem.IsWindows())
            return Convert.ToBase64String(ProtectedData.Protect(data, Entropy, DataProtectionScope.LocalMachine));
        var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        var cipher = new byte[data.Length];
        var tag = new byte[AesGcm.TagByteSizes.MaxSize];
        using (var aes = new AesGcm(_key, tag.Length)) aes.Encrypt(nonce, data, cipher, tag);
        return Convert.ToBase64String([.. nonce, .. tag, .. cipher]);
    }

    public string Unprotect(string protectedText)
    {
        try
        {
            var data = Convert.FromBase64String(protectedText ?? string.Empty);
            if (data.Length == 0) return string.Empty;
            if (OperatingSystem.IsWindows())
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(data, Entropy, DataProtectionScope.LocalMachine));
            int nonceSize = AesGcm.NonceByteSizes.MaxSize, tagSize = AesGcm.TagByteSizes.MaxSize;
            if (data.Length < nonceSize + tagSize) return string.Empty;
            var plain = new byte[data.Length - nonceSize - tagSize];
            using (var aes = new AesGcm(_key, tagSize))
                aes.Decrypt(data.AsSpan(0, nonceSize), data.AsSpan(nonceSize + tagSize), data.AsSpan(nonceSize, tagSize), plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            // Another machine's secret, or not a protected value at all: the caller fetches it again.
            return string.Empty;
        }
    }

    /// <summary>The id the operating system keeps for this installation; the host name where there is none.</summary>
    internal static string MachineId()
    {
        foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
        {
            try
            {
                if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } id) return id;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return Environment.MachineName;
    }
}
