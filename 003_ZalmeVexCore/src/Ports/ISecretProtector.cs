namespace ZalmeVex.Core.Ports;

/// <summary>
/// Protects a device secret at rest and recovers it—the Windows adapter
/// binds it to the machine (DPAPI LocalMachine), so a copied database
/// file does not carry the key (ApiAccessSecret.cs). Port; infrastructure implements.
/// </summary>
public interface ISecretProtector
{
    /// <summary>
    /// The returned text is bound to this host; only Unprotect on the same machine gives the plain
    /// value back.
    /// </summary>
    string Protect(string plain);

    /// <summary>
    /// The original, or empty when the value cannot be recovered by this
    /// host (moved to another machine). Callers treat empty as “fetch
    /// again”, never as a failure to surface.
    /// </summary>
    string Unprotect(string protectedText);
}
