using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace ZalmeVex.Web;

/// <summary>
/// The host's port to the name authority. Every call reports its outcome as a
/// <see cref="PhoneNameStatus"/>.
/// </summary>
public interface IPhoneNameAuthority
{
    /// <summary>Sets the address the authority presents for the host.</summary>
    Task<PhoneNameStatus> SetAddressAsync(string? lanIp, CancellationToken cancellationToken = default);

    /// <summary>
    /// Asks the authority to sign <paramref name="csrPem"/>.
    /// </summary>
    Task<PhoneNameStatus> RequestCertificateAsync(string csrPem, CancellationToken cancellationToken = default);

    /// <summary>Asks the authority for the certificate.</summary>
    Task<PhoneNameStatus> CertificateAsync(CancellationToken cancellationToken = default);
}
