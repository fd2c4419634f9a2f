using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using ZalmeVex.Core.Application;
using ZalmeVex.Data;
using ZalmeVex.Printing;
using ZalmeVex.Till;
using SkiaSharp;

namespace ZalmeVex.Avalonia.Printing;

/// <summary>Gets the finished invoice on paper: the same PDF the till files
/// away is what goes to the printer, so a returned copy and the one on the
/// desk can be laid one over the other. On Linux the PDF goes to CUPS with
/// its A4 media option — standard office paper, not a receipt roll; on
/// Windows the same rendered pages go to the Windows queue.</summary>
public sealed class AvaloniaInvoicePrinter : IInvoicePrinter
{
    private readonly string _folder;

    public AvaloniaInvoicePrinter(string? folder = null) =>
        _folder = folder ?? Path.Combine(AppPaths.Root, "invoices");

    public IReadOnlyList<string> Printers() =>
        OperatingSystem.IsWindows() ? SlipPrinterTargets.WindowsQueues() : SlipPrinterTargets.CupsQueues();

    /// <summary>Where the invoice is filed — grouped by year so the archive
    /// stays walkable.</summary>
    public string PdfPath(InvoiceSheet sheet) =>
        Path.Combine(_folder, sheet.Date.Year.ToString(), "faktura-" +
            new string(sheet.Number.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ' ' ? '_' : c).ToArray()) + ".pdf");

    public async Task<string?> PrintAsync(InvoiceSheet sheet, string? printer, CancellationToken cancellationToken = default)
    {
        // Filed first, always: even with no printer chosen yet the paper copy
        // exists for the office to configure and print from afterwards.
        var path = PdfPath(sheet);
        try
        {
            // The year folder is created on demand; CreateDirectory does nothing if it exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllBytesAsync(path, InvoicePdf.Pdf(sheet), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "Фактурата не може да се зачува: " + ex.Message;
        }

        // Any write failure returns a message instead of throwing. After a successful write, a
        // missing printer still returns the saved path.
        if (string.IsNullOrWhiteSpace(printer))
            return "Не е избран печатач за фактури (Администрација → Фактури). Фактурата е зачувана: " + path;

        try
        {
            return OperatingSystem.IsWindows()
                ? await Task.Run(() => PrintOnWindows(sheet, printer), cancellationToken).ConfigureAwait(false)
                : await PrintWithCupsAsync(path, printer, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return "Фактурата не се отпечати на „" + printer + "“: " + ex.Message;
        }
    }

    private static async Task<string?> PrintWithCupsAsync(string path, string printer, CancellationToken cancellationToken)
    {
        // The arguments are passed separately, so a printer name containing spaces stays a single
        // argument to -d.
        using var lp = Process.Start(new ProcessStartInfo("lp", ["-d", printer, "-o", "media=A4", "-o", "fit-to-page", path])
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true,
        }) ?? throw new IOException("lp не се стартува.");

        // Stderr is read to the end before waiting for exit, so a full pipe cannot block lp while
        // it waits for a reader.
        var error = await lp.StandardError.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
        await lp.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        // Null means the job was accepted.
        return lp.ExitCode == 0 ? null
            : "Печатачот „" + printer + "“ ја одби фактурата: " + error.Trim();
    }

    /// <summary>Windows supplies its own printer driver, so the printer in
    /// Фактури is a stock printer the office installs the usual way, and the
    /// PDF already filed is the copy afterwards.</summary>
    private static string? PrintOnWindows(InvoiceSheet sheet, string printer)
    {
        // Each page is rendered at 300 dpi and encoded to PNG before printing; the Skia bitmap is
        // freed right away, and the System.Drawing image is kept until the finally block.
        var pages = InvoicePdf.Bitmaps(sheet, 300).Select(page =>
        {
            using var data = page.Encode(SKEncodedImageFormat.Png, 100);
            page.Dispose();
            return Image.FromStream(new MemoryStream(data.ToArray()));
        }).ToList();
        try
        {
            using var document = new PrintDocument();
            document.PrinterSettings.PrinterName = printer;    // an empty name means the system default
            // Checked before printing, so an unknown queue name gives a message instead of an
            // exception from Print.
            if (!document.PrinterSettings.IsValid)
                return "Печатачот „" + printer + "“ не постои на овој компјутер.";

            document.DocumentName = "Фактура " + sheet.Number;
            document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            var next = 0;
            document.PrintPage += (_, e) =>
            {
                // Each page fills the whole sheet; the margins are set to zero so the image is not
                // cut to a smaller area.
                e.Graphics!.DrawImage(pages[next], e.PageBounds);
                // Printing stops after the last rendered image.
                e.HasMorePages = ++next < pages.Count;
            };
            document.Print();
            return null;
        }
        finally
        {
            foreach (var page in pages) page.Dispose();
        }
    }
}
