using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

using ZalmeVex.Core.Ports;

namespace ZalmeVex.Data;

/// <summary>
/// A database bridge over one SQLite file. Queries, writes and batches are serialised through
/// one gate; a batch runs in a transaction.
/// </summary>
public sealed class LocalBridge : ZalmeVex.Core.Ports.IDbBridge, IAsyncDisposable, IDisposable
{
    private readonly SqliteConnection _connection;
    private readonly ILogger<LocalBridge>? _log;
    private bool _disposed;
    /// <summary>
    /// Holds one slot, so only one operation uses the connection at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LocalBridge(string databasePath, ILogger<LocalBridge>? log = null)
    {
        this._log = log;
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        this.DatabasePath = databasePath;
        // A relative path resolves against the current directory, so "data.db" points into the
        // working directory; the folder is created first because SQLite does not create missing
        // directories.
        var directory = Path.GetDirectoryName(Path.GetFullPath(databasePath));
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
            Pooling = false,
            // wait for another writer rather than fail
            DefaultTimeout = 30
        };
        this._connection = new SqliteConnection(builder.ToString());
        // The connection stays open for the object's whole lifetime and is closed only by Dispose.
        this._connection.Open();
        this.ExecutePragmas();
    }

    /// <summary>The path of this database file.</summary>
    public string DatabasePath { get; }

    /// <summary>sqlite's own message (it names the table, the missing module, the bad syntax) to the log.</summary>
    private void Failed(SqliteException e, string sql)
    {
        // Only the first line is logged: "SELECT *\nFROM t" is logged as "SELECT * …", and a
        // one-line statement is logged whole after trimming.
        var first = sql.IndexOf('\n', StringComparison.Ordinal);
        this._log?.LogError(e, "Базата ја одби наредбата ({Code}): {Sql}", e.SqliteErrorCode, first < 0 ? sql.Trim() : sql[..first].Trim() + " …");
    }

    private void ExecutePragmas()
    {
        using var command = this._connection.CreateCommand();
        command.CommandText = "PRAGMA journal_mode = WAL;\r\nPRAGMA synchronous = FULL;\r\nPRAGMA foreign_keys = ON;\r\nPRAGMA busy_timeout = 5000;";
        command.ExecuteNonQuery();
    }

    /// <inheritdoc />
    public async Task<DbResult> QueryAsync(string sql, IReadOnlyDictionary<string, object?>? parameters = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sql);

        // The wait sits before the try, so a cancelled wait throws without reaching the finally
        // and never releases a slot it did not take.
        await this._gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var command = this.CreateCommand(sql, parameters, null);
            return await ReadAsync(command, cancellationToken).ConfigureAwait(false);
        }
        catch (SqliteException e) { this.Failed(e, sql); throw; }
        finally
        {
            this._gate.Release();
        }
    }

    /// <inheritdoc />
    public async Task<int> ExecuteAsync(string sql, IReadOnlyDictionary<string, object?>? parameters = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sql);

        await this._gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var command = this.CreateCommand(sql, parameters, null);
            return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (SqliteException e) { this.Failed(e, sql); throw; }
        finally
        {
            this._gate.Release();
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DbCommandResult>> ExecuteBatchAsync(IReadOnlyList<DbCommand> commands, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(commands);
        // An empty batch returns at once, without taking the gate or opening a transaction.
        if (commands.Count == 0)
        {
            return [];
        }

        await this._gate.WaitAsync(cancellationToken).ConfigureAwait(false);

        // Records the step being run so that a failure can be logged with that step's SQL.
        DbCommand? current = null;
        try
        {
            using var transaction = this._connection.BeginTransaction();
            var results = new List<DbCommandResult>(commands.Count);

            foreach (var step in commands)
            {
                current = step;
                using var command = this.CreateCommand(step.Sql, step.Parameters, transaction);

                if (step.ReturnsRows)
                {
                    var read = await ReadAsync(command, cancellationToken).ConfigureAwait(false);
                    // For a row-returning step, the count reported is the number of rows read.
                    results.Add(new DbCommandResult(read.Count, read));
                    continue;
                }

                var affected = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                // A null MustAffect skips the check. If 1 is expected and 0 rows change, the throw
                // leaves the transaction uncommitted, so disposing it rolls back earlier steps.
                // That exception is not a SqliteException and is not logged here.
                if (step.MustAffect is { } expected && affected != expected)
                {
                    // a silent mismatch would look like success upstream;
                    // throw, so the transaction rolls back and the caller surfaces "retry"
                    throw new DbConflictException("Записот во меѓувреме е променет. Отворете ја сметката повторно и обидете се уште еднаш.");
                }

                results.Add(new DbCommandResult(affected));
            }

            transaction.Commit();
            return results;
        }
        catch (SqliteException e)
        {
            // If no step has started, for example when BeginTransaction fails, the log uses the
            // first non-empty statement, or "batch" if every statement is empty.
            this.Failed(e, current?.Sql ?? commands.FirstOrDefault(c => c.Sql.Length > 0)?.Sql ?? "batch");
            throw;
        }
        finally
        {
            this._gate.Release();
        }
    }

    private SqliteCommand CreateCommand(string sql, IReadOnlyDictionary<string, object?>? parameters, SqliteTransaction? transaction)
    {
        var command = this._connection.CreateCommand();
        command.CommandText = sql;
        command.Transaction = transaction;

        if (parameters is not null)
        {
            foreach (var (name, value) in parameters)
            {
                // Both "id" and "@id" bind to "@id".
                var key = name.StartsWith('@') ? name : "@" + name;
                // A value that is null after normalisation is bound as DBNull, which stores SQL
                // NULL.
                _ = command.Parameters.AddWithValue(key, Normalise(value) ?? DBNull.Value);
            }
        }

        return command;
    }

    private static object? Normalise(object? value) => DbValues.Normalise(value);

    private static async Task<DbResult> ReadAsync(SqliteCommand command, CancellationToken cancellationToken)
    {
        using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var rows = new List<DbRow>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Lookup ignores case, and if two columns share a name, the later one overwrites the
            // earlier.
            var values = new Dictionary<string, object?>(reader.FieldCount, StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < reader.FieldCount; i++)
            {
                // SQL NULL becomes a C# null, so callers never see DBNull.
                values[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            }

            rows.Add(new DbRow(values));
        }

        return new DbResult(rows);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Repeated calls do nothing after the first.
        if (this._disposed)
        {
            return;
        }
        this._disposed = true;

        this._connection.Dispose();
        this._gate.Dispose();
        SqliteConnection.ClearAllPools();
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        // Disposal has no asynchronous work, so it runs synchronously and returns a completed
        // task.
        this.Dispose();
        return ValueTask.CompletedTask;
    }
}
