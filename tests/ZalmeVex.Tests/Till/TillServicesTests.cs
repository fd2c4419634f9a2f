using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Till;

namespace ZalmeVex.Tests.Till;

/// <summary>AddTill as Program.Main uses it, on a data root of its own.</summary>
[Collection(nameof(TillServicesTests))]
public sealed class TillServicesTests
{
    [Fact]
    public async Task AddTill_ResolvesEveryRegistrationOnAMigratedDatabase()
    {
        var root = Directory.CreateTempSubdirectory("zv-till-").FullName;
        var before = Environment.GetEnvironmentVariable("ZALMEVEX_ROOT");
        Environment.SetEnvironmentVariable("ZALMEVEX_ROOT", root);
        try
        {
            AppPaths.EnsureCreated();
            var options = new TillOptions(null, false, true);
            var services = new ServiceCollection().AddLogging();
            var logging = services.Count;
            TillServices.AddTill(services, options);
            RemoteSupportServices.AddRemoteSupport(services, options);
            await using (var provider = services.BuildServiceProvider())
            {
                var report = await provider.GetRequiredService<MigrationRunner>().MigrateAsync();
                Assert.Equal(MigrationRunner.NewestVersion, report.SchemaVersion);
                await TerminalSettings.EnsureAsync(provider.GetRequiredService<IDbBridge>(),
                    provider.GetRequiredService<IIdGenerator>().NewId(), DateTime.Now);

                // Every registration builds: a factory that asks for something missing throws here.
                foreach (var type in services.Skip(logging).Select(d => d.ServiceType).Distinct())
                    Assert.NotEmpty(provider.GetServices(type));
                Assert.Same(provider.GetRequiredService<IDbBridge>(), provider.GetRequiredService<LocalBridge>());
                Assert.Equal(Path.Combine(root, "zalmevex.db"), provider.GetRequiredService<LocalBridge>().DatabasePath);

                // The till's own row and the screens' first service work on it.
                var sales = provider.GetRequiredService<SalesService>();
                var bill = await sales.OpenQuickBillAsync(1);
                Assert.Equal(provider.GetRequiredService<TerminalSettings>().Id, bill.TerminalId);

                // Settings go to the database; a secret is kept protected there.
                var settings = provider.GetRequiredService<ISettingsStore>();
                await settings.SetAsync("stratus.apiKey", "key-123");
                Assert.Equal("key-123", await settings.GetAsync("stratus.apiKey"));
                var stored = await provider.GetRequiredService<IDbBridge>().QueryAsync(
                    "SELECT value FROM sys_setting WHERE key = 'stratus.apiKey'");
                Assert.NotEqual("key-123", stored.First?.GetString("value"));
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("ZALMEVEX_ROOT", before);
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(root, true);
        }
    }
}
