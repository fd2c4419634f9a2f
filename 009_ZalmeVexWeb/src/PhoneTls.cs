using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace ZalmeVex.Web;

/// The Kestrel path to the phones' TLS key: Stratus-signed when there is one, self-signed otherwise
public sealed class PhoneTls
{
    /// <summary>
    /// Volatile so a connection opened on another thread sees the context Swap published without
    /// taking a lock.
    /// </summary>
    private volatile SslStreamCertificateContext _context;

    public PhoneTls(X509Certificate2 leaf, IReadOnlyList<X509Certificate2> chain)
    {
        Leaf = leaf;
        _context = SslStreamCertificateContext.Create(leaf, new X509Certificate2Collection(chain.ToArray()), true);
    }

    public X509Certificate2 Leaf { get; private set; }
    public SslStreamCertificateContext Context => _context;

    /// Put a new certificate in. The next connection uses it.
    public void Swap(X509Certificate2 leaf, IReadOnlyList<X509Certificate2> chain)
    {
        // The context is built before Leaf changes, so a failed Create leaves both the old context
        // and the old Leaf in place.
        _context = SslStreamCertificateContext.Create(leaf, new X509Certificate2Collection(chain.ToArray()), true);
        Leaf = leaf;
    }

    /// <summary>
    /// A certificate whose subject equals its issuer counts as self-signed, which is how
    /// CreateSelfSigned makes them.
    /// </summary>
    public bool IsSelfSigned => Leaf.Subject == Leaf.Issuer;
}
