/*
 * Checks that PhoneCertificateRenewer keeps the phones' self-signed certificate when the Stratus
 * service cannot name a host. It covers two cases: the stub fixture answers without a name, or the
 * client points at a closed port and gets no answer. Each run still reports success and sets a
 * Problem text, leaves the certificate self-signed and leaves no pending key file behind.
 */
using ZalmeVex.Tests.Stratus;
using ZalmeVex.Till;
using ZalmeVex.Web;

namespace ZalmeVex.Tests.Till;

/// <summary>The phones' certificate as PhoneService renews it through Stratus.</summary>
public sealed class PhoneNamesTests(StratusStubFixture stub) : IClassFixture<StratusStubFixture>
{
    [Fact]
    public async Task TheCertificateStaysSelfSigned_WhileStratusNamesNoHostOrDoesNotAnswer()
    {
        var folder = Directory.CreateTempSubdirectory("zv-phone-names-").FullName;
        try
        {
            var tls = PhoneCertificate.LoadOrCreate(folder);
            // The last argument supplies the till's address, which is loopback here.
            var named = new PhoneCertificateRenewer(new StratusPhoneNames(stub.Client()), folder, tls, () => "127.0.0.1");
            // RunOnceAsync returns true even though no host was named. What went wrong is reported
            // only through Problem.
            Assert.True(await named.RunOnceAsync(TestContext.Current.CancellationToken));
            Assert.Equal("Stratus сè уште не дава имиња за телефоните — привремен сертификат.", named.Problem);

            // The stub's ClosedPort gives an address where nothing listens, so the request gets no
            // answer.
            var silent = new PhoneCertificateRenewer(new StratusPhoneNames(stub.Client($"http://127.0.0.1:{StratusStubFixture.ClosedPort()}")),
                folder, tls, () => "127.0.0.1");
            Assert.True(await silent.RunOnceAsync(TestContext.Current.CancellationToken));
            Assert.Equal("Stratus не одговара — телефоните работат со привремениот сертификат.", silent.Problem);
            Assert.True(tls.IsSelfSigned);
            // No pending key may be left in the folder when no certificate was issued for it.
            Assert.False(File.Exists(Path.Combine(folder, PhoneCertificateRenewer.PendingKeyFile)));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
