namespace ZalmeVex.Printing;

/// <summary>
/// The simulator: each slip is appended to a text file as the printer would lay it out, so the
/// till can be tried without a printer.
/// </summary>
public sealed class FileSlipPrinter(string path, SlipPrinterProfile? profile = null) : ISlipPrinter
{
    private readonly SlipPrinterProfile _profile = profile ?? SlipPrinterProfile.For(path);
    private readonly SemaphoreSlim _gate = new(1, 1);

    public string Name => $"{_profile.Name} ({path})";

    public int Columns => _profile.Columns;

    public async Task<SlipPrintResult> PrintAsync(SlipDocument document, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            // A text file has no cutter and no drawer: a blank line parts one slip from the next.
            await File.AppendAllTextAsync(path, document.ToText(Columns) + Environment.NewLine, cancellationToken).ConfigureAwait(false);
            return SlipPrintResult.Ok;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return SlipPrintResult.Failed(ex);
        }
        finally
        {
            _gate.Release();
        }
    }

    public ValueTask DisposeAsync()
    {
        _gate.Dispose();
        return ValueTask.CompletedTask;
    }
}
