/*
 * Gives each test its own migrated SQLite file in the temp folder, plus a TestClock it can move by
 * hand. Disposing closes the bridge and clears the SQLite connection pools so the file is
 * released. It then deletes the database along with its WAL and shared-memory side files.
 */
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;

namespace ZalmeVex.Tests.CoreServices;

/// <summary>A clock the test moves by hand.</summary>
public sealed class TestClock : IClock
{
    public DateTime Now { get; set; } = new(2026, 7, 15, 12, 0, 0);
    /// <summary>
    /// Converts by treating Now as local time.
    /// </summary>
    public DateTime UtcNow => Now.ToUniversalTime();
}

/// <summary>A fresh SQLite database in a temp file, made by the migration.</summary>
public sealed class ServiceDb : IAsyncDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"zalmevex-services-{Guid.NewGuid():N}.db");

    private ServiceDb() => Bridge = new LocalBridge(_path);

    public LocalBridge Bridge { get; }

    public static async Task<ServiceDb> CreateAsync()
    {
        var db = new ServiceDb();
        await new MigrationRunner(db.Bridge).MigrateAsync();
        return db;
    }

    public async ValueTask DisposeAsync()
    {
        await Bridge.DisposeAsync();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        foreach (var file in new[] { _path, _path + "-wal", _path + "-shm" })
            File.Delete(file);
    }
}
