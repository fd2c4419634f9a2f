using Microsoft.Extensions.Logging;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Printing;

/// <summary>
/// Pushes slips to the usual slip printer. In a POS system the guest is never held up by the
/// receipt printer: when the printer fails the slip is not retried and nothing is shown (no
/// pop-ups, no error dialog — it only logs) and the result is handed back to the caller.
/// </summary>
public sealed class SlipService
{
    /// <summary>
    /// Not readonly because ReloadAsync swaps it atomically; every print reads it once, so a slip
    /// in flight keeps the printer it started on.
    /// </summary>
    private ISlipPrinter _printer;
    private readonly ILogger<SlipService>? _log;

    public SlipService(ISlipPrinter printer, ILogger<SlipService>? log = null)
    {
        _printer = printer;
        _log = log;
    }

    public ISlipPrinter Printer => _printer;

    public string PrinterName => _printer.Name;

    /// <summary>
    /// True for any printer other than NullSlipPrinter, including a TrainingSlipPrinter wrapping
    /// one.
    /// </summary>
    public bool IsConfigured => _printer is not NullSlipPrinter;

    /// <summary>
    /// Point the service at the station's usual slip printer (Clause 4.1 — Postavki ▸ Printeri).
    /// <para>
    /// The store is re-read by <see cref="SlipPrinterTargets.CreateAsync"/> — settings are edited
    /// live, never restarted — and the previous printer is released once the new one is ready, so
    /// a click in Postavki takes effect on the very next slip.
    /// </para>
    /// </summary>
    public async Task ReloadAsync(ISettingsStore settings, ILoggerFactory? loggerFactory = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // The new printer is built before the swap, so a failing or cancelled CreateAsync leaves
        // the current printer in place and untouched.
        var printer = await SlipPrinterTargets.CreateAsync(settings, loggerFactory, cancellationToken).ConfigureAwait(false);
        // Exchange publishes the new printer and hands back the old one in one step, so two
        // concurrent reloads each dispose a different previous printer.
        var previous = Interlocked.Exchange(ref _printer, printer);

        try
        {
            // A slip already sent to the previous printer may still be running when it is disposed
            // here.
            await previous.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A failed dispose only logs: the new printer is already live and the reload counts as
            // done.
            _log?.LogWarning(ex, "Претходниот печатач за слипови не се затвори уредно");
        }
    }

    public Task<SlipPrintResult> PrintOrderAsync(Document document, int roundNumber, string waiterName, DateTime at, CancellationToken cancellationToken = default, string? tableNote = null)
    {
        ArgumentNullException.ThrowIfNull(document);

        // Only active lines of the given round are printed, so voided lines and earlier rounds
        // never reach the kitchen again.
        var items = Items(document.Lines.Where(l => l.Round == roundNumber && l.Status == LineStatus.Active));
        if (items.Count == 0)
        {
            // An empty round prints nothing and still reports success, so the caller does not
            // treat it as a printer fault.
            return Task.FromResult(SlipPrintResult.Ok);
        }

        var slip = SlipBuilder.Order(roundNumber, document.TableName ?? string.Empty, waiterName, items, at, document.Id, tableNote);
        return PrintAsync(slip, cancellationToken);
    }

    /// <summary>
    /// Секоја ставка со своите делови (Clause 4.7): потребно е за „ЦЕЛА НАРАЧКА“; слипот оди на
    /// дадениот печатач (<paramref name="printer"/>), а без него на стандардниот.
    /// </summary>
    public Task<SlipPrintResult> PrintFullOrderAsync(Document document, int roundNumber, IReadOnlyList<DocumentLine> lines, IReadOnlyDictionary<Guid, IReadOnlyList<string>> parts, string waiterName, DateTime at, string? tableNote, ISlipPrinter? printer, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(parts);

        // A line with no entry in parts gets null Parts and prints without sub-items.
        var items = lines.Select(line => Item(line) with { Parts = parts.GetValueOrDefault(line.Id) }).ToList();

        if (items.Count == 0)
        {
            return Task.FromResult(SlipPrintResult.Ok);
        }

        var slip = SlipBuilder.Order(roundNumber, document.TableName ?? string.Empty, waiterName, items, at, document.Id, tableNote);
        // An explicit printer bypasses _printer, so it is not wrapped by whatever ReloadAsync
        // installed unless the caller passed it wrapped.
        return PrintOnAsync(printer ?? _printer, slip, cancellationToken);
    }

    /// <summary>
    /// Стациска нарачка (Clause 4.7) — слип за шанкот, кујната или посебен станишки печатач;
    /// без даден печатач, слипот оди на стандардниот.
    /// </summary>
    public Task<SlipPrintResult> PrintStationOrderAsync(Document document, int roundNumber, IReadOnlyList<DocumentLine> lines, string station, string waiterName, DateTime at, string? tableNote, ISlipPrinter? printer, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(lines);

        var items = Items(lines);
        if (items.Count == 0)
        {
            return Task.FromResult(SlipPrintResult.Ok);
        }

        var slip = SlipBuilder.Order(roundNumber, document.TableName ?? string.Empty, waiterName, items, at, document.Id, tableNote, station);
        return PrintOnAsync(printer ?? _printer, slip, cancellationToken);
    }

    public Task<SlipPrintResult> PrintPreBillAsync(Document document, string waiterName, int copy, DateTime at, string? wifiName = null, string? wifiPassword = null, string? reviewUrl = null, CancellationToken cancellationToken = default, string? ratingUrl = null, int? guestNo = null)
    {
        ArgumentNullException.ThrowIfNull(document);

        // With a guest number only that guest's active lines are listed; without one, the whole
        // table.
        var lines = guestNo is { } guest
            ? document.ActiveLines.Where(line => line.GuestNo == guest).ToList()
            : document.ActiveLines;
        var items = Items(lines);

        // Example: table "5" and guest 2 give "5 · гостин 2"; a null TableName gives " · гостин
        // 2".
        var table = guestNo is { } g
            ? $"{document.TableName} · гостин {g}"
            : document.TableName ?? string.Empty;

        // A blank or whitespace Wi-Fi name drops both the QR payload and its caption; the password
        // alone never prints.
        var wifi = string.IsNullOrWhiteSpace(wifiName) ? null : SlipBuilder.WifiPayload(wifiName.Trim(), wifiPassword);
        var wifiNote = wifi is null ? null : "Wi-Fi: " + wifiName!.Trim();
        // Unlike orders and bills, a pre-bill prints even with no items.
        var slip = SlipBuilder.PreBill(table, waiterName, document.Guests, document.OpenedAt, items, at, copy, document.Id, wifi, wifiNote, reviewUrl, ratingUrl);
        return PrintAsync(slip, cancellationToken);
    }

    public Task<SlipPrintResult> PrintBillAsync(Document document, int number, string waiterName, DateTime at, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);

        var items = Items(document.ActiveLines);
        // A bill with no active lines is skipped and reported as Ok.
        if (items.Count == 0)
        {
            return Task.FromResult(SlipPrintResult.Ok);
        }

        var slip = SlipBuilder.Bill(number, document.Kind == DocumentKind.Void, document.TableName ?? string.Empty, waiterName, items, at, document.Id);
        return PrintAsync(slip, cancellationToken);
    }

    public Task<SlipPrintResult> PrintTestAsync(CancellationToken cancellationToken = default) =>
        PrintAsync(SlipBuilder.Test(_printer.Name, _printer.Columns), cancellationToken);

    public Task<SlipPrintResult> PrintAsync(SlipDocument slip, CancellationToken cancellationToken = default) =>
        PrintOnAsync(_printer, slip, cancellationToken);

    private async Task<SlipPrintResult> PrintOnAsync(ISlipPrinter printer, SlipDocument slip, CancellationToken cancellationToken)
    {
        // Any exception from the printer is turned into a failed result here, so callers never see
        // a throw.
        try
        {
            var result = await printer.PrintAsync(slip, cancellationToken).ConfigureAwait(false);
            if (!result.Success)
            {
                // A failure the printer reports itself is logged as a warning; a thrown exception
                // below is logged as an error.
                _log?.LogWarning("Слипот „{Title}“ не е испечатен: {Message}", slip.Title, result.Message);
            }

            return result;
        }
        catch (Exception ex)
        {
            _log?.LogError(ex, "Слипот „{Title}“ не е испечатен", slip.Title);
            return SlipPrintResult.Failed(ex);
        }
    }

    private static List<SlipItem> Items(IEnumerable<DocumentLine> lines) => lines.Select(Item).ToList();

    private static SlipItem Item(DocumentLine line) =>
        new(line.Name, line.Quantity.Value, line.UnitPrice.Amount, line.Total.Amount,
            DiscountPercent: line.DiscountKind == DiscountKind.Percent ? line.DiscountPercent.Value : 0m,
            Comment: line.Comment);
}
