using System.Drawing;
using System.Drawing.Printing;
using Microsoft.Extensions.Logging;

namespace ZalmeVex.Printing;

/// <summary>
/// Slips printed on an installed Windows printer through GDI (Clause 4.1): the document is laid
/// out in the profile's font — one <see cref="SlipLine"/> per row — and the text is drawn by the
/// printer driver.
/// <para>
/// A printer that cannot be found or refuses the slip is reported as a failed result, never thrown.
/// </para>
/// </summary>
public sealed class WindowsSlipPrinter : ISlipPrinter
{
    private readonly SlipPrinterProfile _profile;
    private readonly string _queueName;
    private readonly ILogger? _log;

    public WindowsSlipPrinter(string queueName, SlipPrinterProfile? profile = null, ILogger? log = null)
    {
        _queueName = queueName;
        // Without a profile, the queue name picks it.
        _profile = profile ?? SlipPrinterProfile.For(queueName);
        _log = log;
    }

    public string Name => $"{_profile.Name} ({_queueName})";

    public int Columns => _profile.Columns;

    public Task<SlipPrintResult> PrintAsync(SlipDocument document, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);

        try
        {
            // Печатачот се бара при секое печатење, под истиот try.
            var queue = Resolve(_queueName);
            if (queue is null)
            {
                return Task.FromResult(SlipPrintResult.Failed($"Печатачот „{_queueName}“ не е пронајден."));
            }

            // Печатењето преку GDI оди на посебна задача.
            return Task.Run(() => Render(document, queue), cancellationToken);
        }
        catch (Exception ex)
        {
            _log?.LogError(ex, "Slip printer {Printer}", _queueName);
            return Task.FromResult(SlipPrintResult.Failed(ex));
        }
    }

    private SlipPrintResult Render(SlipDocument document, string queue)
    {
        try
        {
            using var doc = new PrintDocument();
            doc.PrinterSettings.PrinterName = queue;
            // An empty title falls back to a fixed spooler document name.
            doc.DocumentName = document.Title.Length > 0 ? document.Title : "nsOxygen";

            if (!doc.PrinterSettings.IsValid)
            {
                return SlipPrintResult.Failed($"Печатачот „{queue}“ не е достапен.");
            }

            // Shared across PrintPage calls so each page resumes at the first line not yet drawn.
            var line = 0;
            doc.PrintPage += (_, args) =>
            {
                if (args.Graphics is null)
                {
                    // Without a Graphics the page is left blank and HasMorePages stays false,
                    // ending the job.
                    return;
                }

                args.HasMorePages = DrawPage(args.Graphics, args.PageBounds.Width, document, _profile, ref line);
            };

            doc.Print();
            return SlipPrintResult.Ok;
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "Slip printer {Printer} refused the slip", queue);
            return SlipPrintResult.Failed(ex);
        }
    }

    /// <summary>
    /// One page of the slip, from the line it stopped at onwards, in order — each line rendered
    /// to the profile's columns.
    /// <para>
    /// A page always carries at least one line, so a line taller than the printable area cannot
    /// keep the job from ending.
    /// </para>
    /// </summary>
    public static bool DrawPage(Graphics graphics, int pageWidth, SlipDocument document, SlipPrinterProfile profile, ref int line)
    {
        ArgumentNullException.ThrowIfNull(graphics);
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(profile);

        using var font = new Font(profile.FontName, profile.FontSize, profile.Bold ? FontStyle.Bold : FontStyle.Regular);
        using var heading = new Font(profile.FontName, profile.HeadingFontSize, profile.Bold ? FontStyle.Bold : FontStyle.Regular);

        // Мерките на профилот се скалираат според DPI-то на графиката.
        var pxPerHundredthOfInch = 100f / graphics.DpiY;
        var step = profile.LineHeight * pxPerHundredthOfInch;
        var left = profile.LeftMargin * pxPerHundredthOfInch;
        var bottom = graphics.VisibleClipBounds.Bottom;
        var y = profile.TopMargin * pxPerHundredthOfInch;

        var onThisPage = false;
        while (line < document.Lines.Count)
        {
            var item = document.Lines[line];
            // The first line of a page is always drawn, even if it overflows, so pagination always
            // advances.
            var need = item.Style == SlipStyle.QrCode ? (string.IsNullOrEmpty(item.RightText) ? 0 : step) + 125f : step;
            if (onThisPage && y + need > bottom)
            {
                return true;
            }

            onThisPage = true;

            if (item.Style == SlipStyle.QrCode)
            {
                y = DrawQr(graphics, pageWidth, item, font, y, step);
            }
            else
            {
                var bold = item.Style == SlipStyle.Heading;
                graphics.DrawString(item.Render(profile.Columns), bold ? heading : font, Brushes.Black, left, y, StringFormat.GenericTypographic);
                // Headings add HeadingGap below the line besides the normal step.
                y += step + (bold ? profile.HeadingGap * pxPerHundredthOfInch : 0);
            }

            line++;
        }

        return false;
    }

    /// <summary>The QR code drawn as a picture (<see cref="QrPicture"/>), centred, with its caption above it.</summary>
    private static float DrawQr(Graphics graphics, int pageWidth, SlipLine item, Font font, float y, float step)
    {
        var cap = item.RightText ?? string.Empty;
        if (cap.Length > 0)
        {
            var width = graphics.MeasureString(cap, font).Width;
            graphics.DrawString(cap, font, Brushes.Black, Math.Max(0, (pageWidth - width) / 2), y);
            y += step;
        }

        using var image = QrPicture.Render(item.Text, 8);
        if (image is not null)
        {
            // The QR image is always drawn 125 units square, centred, whatever size the render
            // returns.
            graphics.DrawImage(image, Math.Max(0, (pageWidth - 125) / 2f), y, 125f, 125f);
            // A failed QR render leaves y unchanged, so only the caption shows.
            y += 125f + step / 2;
        }

        return y;
    }

    /// <summary>The exact queue name first, then a queue that contains the wanted name, then one the wanted name contains.</summary>
    private static string? Resolve(string wanted)
    {
        var queues = Installed();
        // Order matters: an exact match must win over a partial one, or "Bar" could pick "Bar 2"
        // when both are installed.
        return queues.FirstOrDefault(p => string.Equals(p, wanted, StringComparison.OrdinalIgnoreCase))
            ?? queues.FirstOrDefault(p => p.Contains(wanted, StringComparison.OrdinalIgnoreCase))
            ?? queues.FirstOrDefault(p => wanted.Contains(p, StringComparison.OrdinalIgnoreCase));
    }

    public static IReadOnlyList<string> Installed()
    {
        try
        {
            return PrinterSettings.InstalledPrinters.Cast<string>().ToList();
        }
        catch (Exception)
        {
            // A spooler that cannot be queried is treated as having no printers, so Resolve
            // returns null.
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Nothing to release: each job opens and disposes its own PrintDocument.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
