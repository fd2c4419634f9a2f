using ZalmeVex.Core.Application;

namespace ZalmeVex.Till;

/// <summary>Prints an invoice on an A4 printer of this computer.</summary>
public interface IInvoicePrinter
{
    /// <summary>The printers this computer has.</summary>
    IReadOnlyList<string> Printers();

    /// <summary>Where the invoice's PDF is written.</summary>
    string PdfPath(InvoiceSheet sheet);

    /// <summary>Prints the invoice; null when it went, else why not.</summary>
    Task<string?> PrintAsync(InvoiceSheet sheet, string? printer, CancellationToken cancellationToken = default);
}
