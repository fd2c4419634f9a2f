namespace ZalmeVex.Core.Ports;

public interface IDbBridge
{
    /// <summary>
    /// parameters may be null for a statement that takes no values.
    /// </summary>
    Task<DbResult> QueryAsync(string sql, IReadOnlyDictionary<string, object?>? parameters = null, CancellationToken cancellationToken = default);
    Task<int> ExecuteAsync(string sql, IReadOnlyDictionary<string, object?>? parameters = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// A batch is given as a list of commands and returns a list of results.
    /// </summary>
    Task<IReadOnlyList<DbCommandResult>> ExecuteBatchAsync(IReadOnlyList<DbCommand> commands, CancellationToken cancellationToken = default);
}
