/*
 * Checks that licence codes and leases are refused when no verifying key is given, and that the
 * desktop and server policies then fall back to the free trial. The last test runs the desktop
 * gate against a real SQLite file in a temporary folder.
 */
using System.Text;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Licensing;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;

namespace ZalmeVex.Tests.Core;

/// <summary>No verifying key ships, so no licence text or lease verifies and the till stays free.</summary>
public sealed class LicenceTests
{
    /// <summary>
    /// Base64url without padding, used for both parts of the licence text below.
    /// </summary>
    private static string Url(string text) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private const string Grant = """{"kind":"desktop","licenceId":7,"installId":"abc"}""";

    [Fact]
    public void WithoutTheShippedKey_NoGrantOrLeaseVerifies()
    {
        var text = "NSL1." + Url(Grant) + "." + Url("signature");
        // The text is recognised as a licence code by its form, yet reading it with a null key
        // gives null.
        Assert.Equal(ActivationCodeKind.Licence, ActivationCode.Of(text));
        Assert.Null(LicenceText.Read(text, null));
        Assert.Null(LicenceText.Read("nonsense", null));
        var tillId = Guid.NewGuid().ToString();
        // A lease naming this till and valid far ahead still fails with a null key.
        Assert.Null(LicenceVerifier.Verify($$"""{"kind":"desktop","tillId":"{{tillId}}","validUntil":"2099-01-01T00:00:00Z"}""",
            Convert.ToBase64String(new byte[64]), tillId, null));
    }

    [Fact]
    public void WithoutALease_TheTillRunsFreeWithTheTrialLimit()
    {
        var day = new BusinessDay(BusinessDay.DefaultStart);
        var now = new DateTime(2026, 3, 1, 12, 0, 0);

        var state = DesktopLicencePolicy.Evaluate(null, null, now, day, hasGrant: false);
        Assert.Equal(LicenceMode.Free, state.Mode);
        Assert.Equal(TrialPolicy.Default.ProductLimit, state.ProductLimit);
        Assert.Equal(LicenceMode.Free, StratusLicencePolicy.Evaluate(null, null, now, day).Mode);
        // A server can tune the trial, but not past its bounds.
        Assert.Equal(1, TrialPolicy.Clamp(-5, null, " ").ProductLimit);
        Assert.Equal(TrialPolicy.Default.NagText, TrialPolicy.Clamp(null, null, " ").NagText);
    }

    [Fact]
    public async Task EnteringALicence_IsRefusedAndNothingIsStored()
    {
        var folder = Directory.CreateTempSubdirectory("zv-licence-").FullName;
        try
        {
            var bridge = new LocalBridge(Path.Combine(folder, "till.db"));
            var settings = await LocalSettings.OpenAsync(bridge);
            var gate = new DesktopLicenceGate(settings, bridge, new SystemClock(), new BusinessDay(BusinessDay.DefaultStart),
                new BackendSelection(), Guid.NewGuid(), _ => Task.FromResult("abc"));

            var why = await gate.EnterAsync("NSL1." + Url(Grant) + "." + Url("signature"));

            // A non-null result is the refusal reason. Nothing reaches the settings, and the gate
            // stays free with no phones allowed.
            Assert.NotNull(why);
            Assert.Null(await settings.GetAsync(DesktopLicenceGate.GrantKey));
            Assert.Null(await gate.ReadGrantAsync());
            Assert.False(gate.IsLicensed);
            Assert.Equal(LicenceMode.Free, (await gate.RefreshAsync()).Mode);
            Assert.Equal(0, gate.MaxPhones);
        }
        finally
        {
            // Pooled SQLite connections keep the database file open, so the pools are cleared
            // before the folder is deleted.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(folder, true);
        }
    }
}
