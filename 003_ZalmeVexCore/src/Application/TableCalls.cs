using System.Security.Cryptography;
using System.Text;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Core.Application;

/// <summary>
/// Waiter calls per table: the table's call token, merging calls from elsewhere, the open calls and attending a table's calls.
/// </summary>
public sealed class TableCalls
{
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789"; // unambiguous: no 0, O, 1, I, l
    private readonly ITableCallStore _store;
    private readonly IClock _clock;

    public TableCalls(ITableCallStore store, IClock clock)
    {
        // Store and clock are kept for every operation; handling stamps attended calls with the
        // clock's current time.
        _store = store;
        _clock = clock;
    }

    /// <summary>
    /// Raised when <see cref="MergeAsync"/> brought a new call.
    /// </summary>
    public event EventHandler? Arrived;

    /// <summary>The table's call token; a fresh random 16-character candidate is offered to the store.</summary>
    public Task<string> TokenForAsync(Guid tableId, CancellationToken cancellationToken = default) =>
        _store.TokenForAsync(tableId, RandomNumberGenerator.GetString(Alphabet.AsSpan(), length: 16), _clock.Now, cancellationToken);

    /// <summary>Merges the given calls into the store. Notes the arrival when a new call appeared.</summary>
    public async Task MergeAsync(IReadOnlyList<RemoteTableCall> calls, CancellationToken cancellationToken = default)
    {
        // The event is raised only when the store reports that a new call appeared; merging calls
        // already known raises nothing.
        if (await _store.MergeAsync(calls, cancellationToken).ConfigureAwait(false))
            Arrived?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Every call still open.</summary>
    public Task<IReadOnlyList<OpenTableCall>> OpenAsync(CancellationToken cancellationToken = default) =>
        _store.OpenAsync(cancellationToken);

    /// <summary>Marks the table's open calls as attended now.</summary>
    public Task<IReadOnlyList<long>> HandleAsync(Guid tableId, CancellationToken cancellationToken = default) =>
        _store.HandleAsync(tableId, _clock.Now, cancellationToken);

}
