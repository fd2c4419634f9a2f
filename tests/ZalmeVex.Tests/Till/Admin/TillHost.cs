/*
 * Builds a throwaway till for each test: a fresh temporary folder becomes ZALMEVEX_ROOT, the
 * AddTill services are built into a host that is never started, the database is migrated and the
 * terminal settings are written. The test body then runs. The old ZALMEVEX_ROOT is put back,
 * connection pools are cleared and the folder is deleted afterwards, even if the test fails.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Till;

namespace ZalmeVex.Tests.Till.Admin;

/// <summary>The till's services as AddTill joins them, on a migrated database under a fresh ZALMEVEX_ROOT (not started).</summary>
public static class TillHost
{
    /// <summary>
    /// RunAsync suits tests that only need services; RunHostAsync hands over the whole host.
    /// </summary>
    public static Task RunAsync(Func<IServiceProvider, Task> test) => RunHostAsync(host => test(host.Services));

    public static async Task RunHostAsync(Func<IHost, Task> test)
    {
        var root = Directory.CreateTempSubdirectory("zv-admin-").FullName;
        // The previous value is kept so the finally block can restore it for tests that run later.
        var before = Environment.GetEnvironmentVariable("ZALMEVEX_ROOT");
        Environment.SetEnvironmentVariable("ZALMEVEX_ROOT", root);
        try
        {
            AppPaths.EnsureCreated();
            using var host = Host.CreateDefaultBuilder()
                .ConfigureServices(services => TillServices.AddTill(services, new TillOptions(null, false, true))).Build();
            var provider = host.Services;
            await provider.GetRequiredService<MigrationRunner>().MigrateAsync();
            await TerminalSettings.EnsureAsync(provider.GetRequiredService<IDbBridge>(),
                provider.GetRequiredService<IIdGenerator>().NewId(), DateTime.Now);
            await test(host);
        }
        finally
        {
            Environment.SetEnvironmentVariable("ZALMEVEX_ROOT", before);
            // Pooled SQLite connections are cleared first, so no open handle keeps the database
            // file while the folder is deleted.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(root, true);
        }
    }
}
