namespace ZalmeVex.Printing;

/// <summary>
/// The printer a training launch uses in place of the real slip printer (Clause 2.6, 3.9):
/// every slip is framed with <see cref="Banner"/>, so a receipt can never be mistaken for a
/// genuine operation.
/// </summary>
public sealed class TrainingSlipPrinter : ISlipPrinter
{
    /// <summary>
    /// Printed centred both first and last on every training slip.
    /// </summary>
    public const string Banner = "*** ОБУКА — НЕ ВАЖИ ***";

    private ISlipPrinter _inner;

    public TrainingSlipPrinter(ISlipPrinter inner) => _inner = inner;

    public string Name => _inner.Name;

    public int Columns => _inner.Columns;

    public Task<SlipPrintResult> PrintAsync(SlipDocument document, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);

        // The original slip is copied, not changed, so the caller's document stays free of the
        // banner.
        var marked = new SlipDocument { Cut = document.Cut, OpenDrawer = document.OpenDrawer, Title = document.Title };
        marked.Add(Banner, SlipStyle.Centre);
        foreach (var line in document.Lines)
        {
            marked.Add(line);
        }

        marked.Add(Banner, SlipStyle.Centre);
        return _inner.PrintAsync(marked, cancellationToken);
    }

    /// <summary>
    /// Disposing the wrapper disposes the wrapped printer too.
    /// </summary>
    public ValueTask DisposeAsync() => _inner.DisposeAsync();
}
