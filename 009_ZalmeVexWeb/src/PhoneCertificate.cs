using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ZalmeVex.Web;

public static class PhoneCertificate
{
    /// The file the certificate is kept in, under the data folder
    public const string FileName = "phone.pfx";

    /// Start on it; keep it while it is still good
    public static PhoneTls LoadOrCreate(string folder)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, FileName);

        var saved = Load(path);
        // A saved certificate is kept only while it has more than three days left; otherwise a
        // fresh self-signed one replaces the file.
        if (saved is not null && saved.Leaf.NotAfter > DateTime.Now.AddDays(3))
            return saved;

        // The self-signed fallback names this host, localhost, loopback and every LAN address, so
        // phones can reach it by address before any name exists.
        using var fallback = CreateSelfSigned(Dns.GetHostName(), LanAddress.All());
        Save(folder, fallback, []);
        // The result is read back from the file rather than returned directly, so the running key
        // is the same one the next start will load.
        return Load(path, out var unreadable)
               ?? throw new InvalidOperationException("The phones' certificate could not be read back.", unreadable);
    }

    /// Save the certificate and its chain.
    public static void Save(string folder, X509Certificate2 leafWithKey, IReadOnlyList<X509Certificate2> chain)
    {
        Directory.CreateDirectory(folder);
        var bundle = new X509Certificate2Collection(leafWithKey);
        bundle.AddRange(chain.ToArray());

        var path = Path.Combine(folder, FileName);
        var tmp = path + ".new";
        // Writing to a side file and then moving it over the old one means a crash mid-write never
        // leaves a half-written phone.pfx.
        File.WriteAllBytes(tmp, bundle.Export(X509ContentType.Pfx)!);
        File.Move(tmp, path, true);
    }

    /// The certificate file and its chain. null if there is no file.
    public static PhoneTls? Load(string path) => Load(path, out _);

    /// The certificate file and its chain. null if there is no file; if it is there but cannot be read, why
    public static PhoneTls? Load(string path, out Exception? error)
    {
        error = null;
        if (!File.Exists(path)) return null;
        try
        {
            var bundle = X509CertificateLoader.LoadPkcs12CollectionFromFile
            (
                path,
                null,
                X509KeyStorageFlags.DefaultKeySet
            );
            // The leaf is taken to be the first certificate that carries a private key; every
            // other certificate in the file becomes the chain.
            var leaf = bundle.FirstOrDefault(c => c.HasPrivateKey);
            if (leaf is null)
            {
                error = new InvalidOperationException($"{path} has {bundle.Count} certificate(s) and none with its key.");
                return null;
            }
            var chain = new List<X509Certificate2>();
            chain.AddRange(bundle.Where(c => c != leaf));
            return new PhoneTls(leaf, [.. chain]);
        }
        catch (CryptographicException e)
        {
            error = e;
            return null;
        }
    }

    /// A selfsigned SSL certificate that holds the hostname and the addresses
    public static X509Certificate2 CreateSelfSigned(string hostName, IEnumerable<IPAddress> addresses)
    {
        using var rsa = RSA.Create(2048);
        // The subject CN is informational; clients match the host against the subject alternative
        // names below.
        var request = new CertificateRequest($"CN=galreRo {hostName}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(hostName);
        san.AddDnsName("localhost");
        san.AddIpAddress(IPAddress.Loopback);
        foreach (var a in addresses) san.AddIpAddress(a);
        request.CertificateExtensions.Add(san.Build());

        // Marked as not a certificate authority, so it cannot sign other certificates.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false));   // serverAuth

        var now = DateTimeOffset.Now;
        // Backdated one day so a phone whose clock runs slightly behind still sees it as valid;
        // good for two years.
        return request.CreateSelfSigned(now.AddDays(-1), now.AddYears(2));
    }
}
