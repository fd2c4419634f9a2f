namespace ZalmeVex.Core.Application;

/// <summary>
/// The orders guests place through a table's QR code: merged in from the web and told to the
/// screens when a new one has come.
/// </summary>
public sealed class QrOrders
{
    public QrOrders(IQrOrderStore store) => Store = store;

    /// <summary>The stored orders, for reading and claiming them.</summary>
    public IQrOrderStore Store { get; }

    /// <summary>Raised when <see cref="MergeAsync"/> brought a new order.</summary>
    public event EventHandler? Arrived;

    /// <summary>Merges the given orders into the store. Notes the arrival when a new one appeared.</summary>
    public async Task MergeAsync(IReadOnlyList<RemoteQrOrder> orders, CancellationToken cancellationToken = default)
    {
        if (await Store.MergeAsync(orders, cancellationToken).ConfigureAwait(false))
            Arrived?.Invoke(this, EventArgs.Empty);
    }
}
