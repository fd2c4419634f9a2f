using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ZalmeVex.Web;

public sealed record PhoneNameStatus(string? Name, string State, string? CertificatePem, string? Error);

/// Keeps the phones' certificate up to date, if there is a name for the web app
public sealed class PhoneCertificateRenewer
{
    /// Renew when this much of the life is left
    public static readonly TimeSpan RenewBefore = TimeSpan.FromDays(30);

    /// The key of a request the telephony is still signing. Saved private, because that is the one thing that lets a certificate in
    public const string PendingKeyFile = "pending.key";

    private readonly IPhoneNameAuthority _authority;
    private readonly string _folder;
    private readonly PhoneTls _tls;
    private readonly Func<string?> _lanAddress;
    private readonly Func<DateTime> _now;
    private readonly ILogger? _log;

    public PhoneCertificateRenewer(IPhoneNameAuthority authority, string folder, PhoneTls tls,
        Func<string?>? lanAddress = null, Func<DateTime>? now = null, ILogger? log = null)
    {
        _authority = authority;
        _folder = folder;
        _tls = tls;
        // By default the address reported is the first LAN address, so one with a gateway is
        // preferred.
        _lanAddress = lanAddress ?? (() => LanAddress.Best()?.ToString());
        _now = now ?? (() => DateTime.Now);
        _log = log;
    }

    /// The name the phones reach this computer by, once there is one
    public string? Name { get; private set; }

    /// Why the phones are not on a real certificate now; null otherwise
    public string? Problem { get; private set; }

    /// Whether the certificate the phones reach this computer by is a real one
    public bool HasRealCertificate => Name is string name && Covers(_tls.Leaf, name) && !_tls.IsSelfSigned;

    /// One pass. true: nothing more to wait for; false: the telephony has to be asked again
    public async Task<bool> RunOnceAsync(CancellationToken cancellationToken = default)
    {
        var address = _lanAddress();
        if (address is null)
        {
            Problem = "Касата не е на мрежа.";
            // Returning true here and on the next failures means nothing is pending, so the caller
            // does not poll again; the self-signed certificate stays in use.
            return true;
        }

        var status = await _authority.SetAddressAsync(address, cancellationToken).ConfigureAwait(false);
        if (status is null)
        {
            Problem = "Stratus не одговара — телефоните работат со привремениот сертификат.";
            return true;
        }
        if (string.IsNullOrWhiteSpace(status.Name))
        {
            Problem = "Stratus сè уште не дава имиња за телефоните — привремен сертификат.";
            return true;
        }

        Name = status.Name;

        // Nothing is done while a real certificate covers the current name and has more than 30
        // days left; with 29 days left, renewal starts.
        if (!_tls.IsSelfSigned
            && Covers(_tls.Leaf, Name)
            && _tls.Leaf.NotAfter - _now() > RenewBefore)
        {
            Problem = null;
            return true;
        }

        var keyPath = Path.Combine(_folder, PendingKeyFile);

        // A certificate is being signed. Try to take the pending one
        if (File.Exists(keyPath))
        {
            // If the authority gives no certificate status, the address status from above is used
            // in its place.
            var certificateStatus = await _authority.CertificateAsync(cancellationToken).ConfigureAwait(false) ?? status;
            switch (certificateStatus.State)
            {
                case "pending":
                    Problem = "Сертификатот се издава…";
                    return false;
                case "issued":
                    if (certificateStatus.CertificatePem is { Length: > 0 } pem && Install(pem, keyPath))
                    {
                        // The key file is deleted only after Install has saved and loaded the
                        // certificate, so a failed install leaves the key for no use and falls
                        // through to a new request.
                        File.Delete(keyPath);
                        Problem = null;
                        _log?.LogInformation("Сертификатот за телефоните е издаден за {Name}, важи до {Until}",
                            Name, _tls.Leaf.NotAfter);
                        return true;
                    }
                    break;
                case "failed":
                    Problem = "Сертификатот не е издаден: " + certificateStatus.Error;
                    _log?.LogWarning("Сертификатот за телефоните не е издаден: {Error}", certificateStatus.Error);
                    File.Delete(keyPath);
                    return true;
            }
            // The key is from a request that is no longer there. Drop it and ask again
            File.Delete(keyPath);
        }

        // Ask for one. Its key is kept with the folder until it comes back in, or stops being wanted
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={Name}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(Name);
        request.CertificateExtensions.Add(san.Build());   // no IP — Stratus signs names only

        Directory.CreateDirectory(_folder);
        // The key is written before the request is sent, so an answer that comes after a restart
        // can still be paired with it.
        await File.WriteAllTextAsync(keyPath, key.ExportPkcs8PrivateKeyPem(), cancellationToken).ConfigureAwait(false);

        var accepted = await _authority.RequestCertificateAsync(request.CreateSigningRequestPem(), cancellationToken).ConfigureAwait(false);
        if (accepted is null)
        {
            // A refused request leaves no key behind, so the next pass starts clean.
            File.Delete(keyPath);
            Problem = "Stratus не го прими барањето за сертификат.";
            return true;
        }
        Problem = "Сертификатот се издава…";
        return false;
    }

    /// Put the signed certificate in, if it belongs to the pending key. Whether it went in
    private bool Install(string pem, string keyPath)
    {
        var bundle = new X509Certificate2Collection();
        bundle.ImportFromPem(pem);
        if (bundle.Count == 0) return false;

        using var key = RSA.Create();
        key.ImportFromPem(File.ReadAllText(keyPath));

        var leaf = bundle[0];
        using var publicKey = leaf.GetRSAPublicKey();
        // The certificate is taken only if its public key is byte for byte the pending key's
        // public key.
        if (publicKey is null || !publicKey.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(key.ExportSubjectPublicKeyInfo()))
            return false;

        using var withKey = leaf.CopyWithPrivateKey(key);
        // Certificates after the first in the PEM are stored as the chain.
        PhoneCertificate.Save(_folder, withKey, [.. bundle.Skip(1)]);

        var fresh = PhoneCertificate.Load(Path.Combine(_folder, PhoneCertificate.FileName), out var unreadable)
                    ?? throw new InvalidOperationException("The new certificate could not be read back.", unreadable);
        // The live certificate is taken from what was read back from the file, so running and
        // stored stay the same.
        _tls.Swap(fresh.Leaf, [.. ChainOf(fresh)]);
        return true;
    }

    private static IEnumerable<X509Certificate2> ChainOf(PhoneTls tls) =>
        tls.Context.IntermediateCertificates.Cast<X509Certificate2>();

    /// Whether a certificate holds a name as one of its subject alternative names
    public static bool Covers(X509Certificate2 certificate, string name) =>
        certificate.Extensions.OfType<X509SubjectAlternativeNameExtension>()
            .SelectMany(e => e.EnumerateDnsNames())
            .Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
}
