namespace ZalmeVex.Printing;

/// <summary>No slip printer: every slip is taken and nothing is printed.</summary>
public sealed class NullSlipPrinter : ISlipPrinter
{
    public string Name => "Без печатач";

    public int Columns => SlipPrinterProfile.For(null).Columns;

    public Task<SlipPrintResult> PrintAsync(SlipDocument document, CancellationToken cancellationToken = default)
        => Task.FromResult(SlipPrintResult.Ok);

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
