/*
 * Checks UpdateService with no network. The HttpClient's handler answers every request with the
 * same package bytes, and settings live in an in-memory dictionary. The ask callback writes a
 * manifest and an answer time into those settings, CheckAsync reads them back as an offer, and
 * DownloadAsync keeps a download only when its SHA-256 matches the manifest.
 */
using System.Net;
using System.Security.Cryptography;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Tests.CoreServices;

public class UpdateServiceTests
{
    /// <summary>
    /// The body returned for every download; its hash goes into the manifest that is expected to
    /// pass.
    /// </summary>
    private static readonly byte[] Package = "пакет"u8.ToArray();

    [Fact]
    public async Task A_newer_build_is_offered_and_only_a_package_with_its_hash_is_kept()
    {
        var folder = Directory.CreateTempSubdirectory("zalmevex-update-test").FullName;
        try
        {
            var settings = new Settings();
            var updates = new UpdateService(settings, new HttpClient(new Serve()), downloadFolder: folder,
                ask: async ct =>
                {
                    // Version 999.0.0 is newer than any build. Size, hash and Arch are taken from
                    // the served bytes and this build, so the check offers this manifest.
                    await UpdateManifest.WriteAsync(settings, new UpdateManifest
                    {
                        Version = "999.0.0", Url = "http://127.0.0.1/pkg", Size = Package.Length,
                        Sha256 = Convert.ToHexString(SHA256.HashData(Package)), Arch = UpdateService.Arch,
                    }, ct);
                    await UpdateManifest.MarkAnsweredAsync(settings, new DateTime(2026, 7, 15), ct);
                    return true;
                });

            var check = await updates.CheckAsync();
            Assert.True(check.AskedNow);
            Assert.Equal(new DateTime(2026, 7, 15), check.LastAnswer);
            var offered = Assert.IsType<UpdateManifest>(check.Available);

            var (path, error) = await updates.DownloadAsync(offered);
            Assert.Null(error);
            Assert.Equal(Package, await File.ReadAllBytesAsync(path!));

            // The same bytes against a manifest hash of "00" fail the check: no path, an error,
            // and the folder still holds only the first file.
            var (bad, why) = await updates.DownloadAsync(new UpdateManifest { Version = "999.0.1", Url = "http://127.0.0.1/pkg", Sha256 = "00" });
            Assert.Null(bad);
            Assert.NotNull(why);
            Assert.Single(Directory.GetFiles(folder));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    private sealed class Serve : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Package) });
    }

    /// <summary>
    /// Keeps settings in a dictionary; GetBoolAsync returns the fallback when a key is missing or
    /// is not a boolean.
    /// </summary>
    private sealed class Settings : ISettingsStore
    {
        private readonly Dictionary<string, string?> _values = [];
        public Task<string?> GetAsync(string key, CancellationToken cancellationToken = default) =>
            Task.FromResult(_values.GetValueOrDefault(key));
        public Task<bool> GetBoolAsync(string key, bool fallback = false, CancellationToken cancellationToken = default) =>
            Task.FromResult(bool.TryParse(_values.GetValueOrDefault(key), out var value) ? value : fallback);
        public Task SetAsync(string key, string? value, CancellationToken cancellationToken = default)
        {
            _values[key] = value;
            return Task.CompletedTask;
        }
    }
}
