using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;

namespace ZalmeVex.Core.Licensing;

/// <summary>
/// Where a till stands against its licence: full, warned or free, the words to show, until when the
/// licence is signed, from when the till is (or turns) free, and how many products it may sell.
/// </summary>
public sealed record LicenceState(LicenceMode Mode, string Message, DateTime? ValidUntil, DateTime? FreeFrom, int ProductLimit);

/// <summary>
/// A verified lease: what kind of licence it is, which licence and installation it names, until
/// when it holds, how many phones and which features it allows.
/// </summary>
public sealed class LicenceContent
{
    public string Kind { get; init; } = string.Empty;
    public bool IsDesktop => Kind == DesktopLicencePolicy.Kind;
    public bool IsStratus => Kind == "stratus";
    public long LicenceId { get; init; }
    public string InstallId { get; init; } = string.Empty;
    public string TillId { get; init; } = string.Empty;
    public DateTimeOffset ValidUntil { get; init; }
    public int? Phones { get; init; }
    public IReadOnlyList<string> Features { get; init; } = [];

    public bool Has(string feature) => Features.Contains(feature, StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// A licence as issued and pasted in: the kind, the licence's id and the installation it is for.
/// Only a grant whose signature verifies is ever built.
/// </summary>
public sealed class LicenceGrant
{
    public string Kind { get; init; } = string.Empty;
    public bool IsDesktop => Kind == DesktopLicencePolicy.Kind;
    public long LicenceId { get; init; }
    public string InstallId { get; init; } = string.Empty;
}

/// <summary>
/// Checks a signed payload with the verifying key. The product ships no key here: with no key given,
/// nothing verifies.
/// </summary>
internal static class LicenceSignature
{
    /// <summary>The verifying key this build carries: none.</summary>
    private const string? ShippedKeyPem = null;

    public static bool Verify(byte[] data, byte[] signature, string? publicKeyPem)
    {
        var pem = string.IsNullOrWhiteSpace(publicKeyPem) ? ShippedKeyPem : publicKeyPem;
        if (string.IsNullOrWhiteSpace(pem)) return false;
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(pem);
            return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            try
            {
                using var rsa = RSA.Create();
                rsa.ImportFromPem(pem);
                return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch (Exception inner) when (inner is CryptographicException or ArgumentException)
            {
                return false;
            }
        }
    }

    /// <summary>Base64 or base64url text as bytes; null when it is neither.</summary>
    public static byte[]? Bytes(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var value = text.Trim().Replace('-', '+').Replace('_', '/');
        value = value.PadRight(value.Length + (4 - value.Length % 4) % 4, '=');
        try { return Convert.FromBase64String(value); }
        catch (FormatException) { return null; }
    }

    public static JsonElement? Json(byte[] data)
    {
        try
        {
            using var document = JsonDocument.Parse(data);
            return document.RootElement.ValueKind == JsonValueKind.Object ? document.RootElement.Clone() : null;
        }
        catch (JsonException) { return null; }
    }

    public static string Text(JsonElement json, string name) =>
        json.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : string.Empty;

    public static long Number(JsonElement json, string name) =>
        json.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var n) ? n : 0;
}

/// <summary>
/// Reads a licence text: "NSL1." followed by the grant's JSON and its signature, each in base64url
/// and joined by a dot. Returns null for anything that is not a licence or does not verify.
/// </summary>
public static class LicenceText
{
    public const string Prefix = "NSL1.";

    public static LicenceGrant? Read(string? text, string? publicKeyPem)
    {
        var value = (text ?? string.Empty).Trim();
        if (!value.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        var parts = value[Prefix.Length..].Split('.');
        if (parts.Length != 2) return null;
        var payload = LicenceSignature.Bytes(parts[0]);
        var signature = LicenceSignature.Bytes(parts[1]);
        if (payload is null || signature is null || !LicenceSignature.Verify(payload, signature, publicKeyPem)) return null;
        if (LicenceSignature.Json(payload) is not { } json) return null;
        var grant = new LicenceGrant
        {
            Kind = LicenceSignature.Text(json, "kind"),
            LicenceId = LicenceSignature.Number(json, "licenceId"),
            InstallId = LicenceSignature.Text(json, "installId"),
        };
        return grant.LicenceId > 0 && grant.Kind.Length > 0 ? grant : null;
    }
}

/// <summary>
/// Verifies a lease the licence server signed: the payload is the lease's JSON as text, the
/// signature its detached signature in base64. A lease for another till does not verify.
/// </summary>
public static class LicenceVerifier
{
    public static LicenceContent? Verify(string? payload, string? signature, string tillId, string? publicKeyPem)
    {
        if (string.IsNullOrEmpty(payload)) return null;
        var data = Encoding.UTF8.GetBytes(payload);
        if (LicenceSignature.Bytes(signature) is not { } signed || !LicenceSignature.Verify(data, signed, publicKeyPem)) return null;
        if (LicenceSignature.Json(data) is not { } json) return null;
        var till = LicenceSignature.Text(json, "tillId");
        if (!string.Equals(till, tillId, StringComparison.OrdinalIgnoreCase)) return null;
        if (!DateTimeOffset.TryParse(LicenceSignature.Text(json, "validUntil"), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var validUntil)) return null;
        return new LicenceContent
        {
            Kind = LicenceSignature.Text(json, "kind"),
            LicenceId = LicenceSignature.Number(json, "licenceId"),
            InstallId = LicenceSignature.Text(json, "installId"),
            TillId = till,
            ValidUntil = validUntil,
            Phones = json.TryGetProperty("phones", out var phones) && phones.ValueKind == JsonValueKind.Number ? phones.GetInt32() : null,
            Features = json.TryGetProperty("features", out var features) && features.ValueKind == JsonValueKind.Array
                ? features.EnumerateArray().Where(f => f.ValueKind == JsonValueKind.String).Select(f => f.GetString()!).ToList()
                : [],
        };
    }
}

/// <summary>Rules shared by the desktop and the Stratus licence.</summary>
public static class LicencePolicy
{
    /// <summary>How long a refused till keeps selling in full after the refusal.</summary>
    public static readonly TimeSpan RefusalGrace = TimeSpan.FromDays(7);

    /// <summary>The warning shown in the last days before a lease runs out.</summary>
    public static string RenewalWarning(LicenceContent lease, DateTime signedUntil, int productLimit, string what)
    {
        ArgumentNullException.ThrowIfNull(lease);
        return $"{what} важи до {signedUntil:dd.MM.yyyy HH:mm}. Обновете ја навреме: потоа касата ќе работи како " +
               $"бесплатна верзија, со само {productLimit} артикли, без станици и телефони.";
    }
}

/// <summary>
/// The Stratus licence against now: the same rules as <see cref="DesktopLicencePolicy"/> for a
/// lease of kind "stratus".
/// </summary>
public static class StratusLicencePolicy
{
    public static LicenceState Evaluate(LicenceContent? lease, DateTime? refusedAt, DateTime now, BusinessDay businessDay)
    {
        ArgumentNullException.ThrowIfNull(businessDay);
        int limit = TrialPolicy.Default.ProductLimit;
        if (lease is null || !lease.IsStratus)
            return new LicenceState(LicenceMode.Free, $"Бесплатна верзија: до {limit} артикли, една каса, без станици и телефони.",
                null, now, limit);

        DateTime signedUntil = lease.ValidUntil.ToLocalTime().DateTime;
        DateTime expiry = refusedAt is { } stoppedAt && stoppedAt + LicencePolicy.RefusalGrace < signedUntil
            ? stoppedAt + LicencePolicy.RefusalGrace
            : signedUntil;
        DateTime freeFrom = businessDay.RangeOf(businessDay.DateOf(expiry).AddDays(1)).From;

        if (now >= freeFrom)
            return new LicenceState(LicenceMode.Free,
                $"Лиценцата за Stratus е истечена. Бесплатна верзија: до {limit} артикли, една каса, без станици и телефони.",
                null, freeFrom, limit);
        if (now >= expiry || refusedAt is not null)
            return new LicenceState(LicenceMode.Warning,
                $"Лиценцата за Stratus е истечена. Од {freeFrom:dd.MM.yyyy HH:mm} касата ќе работи како бесплатна верзија. Обновете ја лиценцата.",
                signedUntil, freeFrom, limit);
        if (now >= signedUntil.AddDays(-10))
            return new LicenceState(LicenceMode.Warning, LicencePolicy.RenewalWarning(lease, signedUntil, limit, "Лиценцата за Stratus"),
                signedUntil, freeFrom, limit);
        return new LicenceState(LicenceMode.Full, string.Empty, signedUntil, freeFrom, limit);
    }
}
