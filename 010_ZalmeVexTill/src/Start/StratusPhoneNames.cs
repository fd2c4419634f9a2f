using ZalmeVex.Stratus;
using ZalmeVex.Web;

namespace ZalmeVex.Till;

/// <summary>
/// Stratus as the phones' name authority (<see cref="IPhoneNameAuthority"/>): it is told the till's
/// LAN address, gives the name the phones reach it by and signs the certificate for that name.
/// No answer, or a refused one, is null, which <see cref="PhoneCertificateRenewer"/> reads as
/// "Stratus does not answer".
/// </summary>
public sealed class StratusPhoneNames(StratusClient client) : IPhoneNameAuthority
{
    public async Task<PhoneNameStatus> SetAddressAsync(string? lanIp, CancellationToken cancellationToken = default)
        => Status(await client.SetPhoneAddressAsync(lanIp, cancellationToken).ConfigureAwait(false));

    public async Task<PhoneNameStatus> RequestCertificateAsync(string csrPem, CancellationToken cancellationToken = default)
        => Status(await client.RequestPhoneCertificateAsync(csrPem, cancellationToken).ConfigureAwait(false));

    public async Task<PhoneNameStatus> CertificateAsync(CancellationToken cancellationToken = default)
        => Status(await client.GetPhoneCertificateAsync(cancellationToken).ConfigureAwait(false));

    private static PhoneNameStatus Status(StratusPhoneNameResponse? answer) => answer is { Success: true }
        ? new PhoneNameStatus(answer.Name, answer.CertState, answer.Certificate, answer.CertError)
        : null!;
}
