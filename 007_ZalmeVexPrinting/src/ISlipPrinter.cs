namespace ZalmeVex.Printing;

/// <summary>
/// The slip printer of the station: the usual thermal printer that prints orders and bills.
/// </summary>
public interface ISlipPrinter : IAsyncDisposable
{
    string Name { get; }

    /// <summary>The number of characters a line holds before wrapping.</summary>
    int Columns { get; }

    /// <summary>
    /// Implementations are expected to return failures in the result rather than throw.
    /// </summary>
    Task<SlipPrintResult> PrintAsync(SlipDocument document, CancellationToken cancellationToken = default);
}
