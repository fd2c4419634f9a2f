using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;
using ZalmeVex.Printing;

namespace ZalmeVex.Till;

/// <summary>
/// Sends a confirmed round to the kitchen: each line goes to its station (the product's route,
/// else its group's, else the default station), printed on the station's own slip printer or
/// the till's, and shown on the kitchen screens; with the full-order setting the whole round also
/// prints on the till's printer for the table. A station slip that does not print is kept as a slip
/// failure, to be printed again from the bill.
/// </summary>
public sealed class KitchenSlips : IRoundPrinter
{
    private readonly SlipService _slips;
    private readonly IStationStore _stations;
    private readonly IMasterDataStore _products;
    private readonly ISettingsStore _settings;
    private readonly ISlipFailureStore _failures;
    private readonly IIdGenerator _ids;
    private readonly IClock _clock;
    private readonly KitchenBoard? _board;

    public KitchenSlips(SlipService slips, IStationStore stations, IMasterDataStore products, ISettingsStore settings,
        ISlipFailureStore failures, IIdGenerator ids, IClock clock, KitchenBoard? board = null)
    {
        _slips = slips;
        _stations = stations;
        _products = products;
        _settings = settings;
        _failures = failures;
        _ids = ids;
        _clock = clock;
        _board = board;
    }

    /// <summary>The setting that holds a station's own slip printer (a slip target); empty prints on the till's.</summary>
    public static string PrinterKey(long stationId) => $"station.{stationId}.printer";

    /// <summary>The slip of a round; null when it printed, else why not.</summary>
    public async Task<string> PrintRoundAsync(Document document, int round, string waiterName,
        CancellationToken cancellationToken = default) =>
        (await PrintAsync(document, round, waiterName, cancellationToken).ConfigureAwait(false)).Message!;

    /// <summary>Prints the round's lines, station by station; the first failure is the answer.</summary>
    public async Task<SlipPrintResult> PrintAsync(Document document, int round, string waiterName,
        CancellationToken cancellationToken = default)
    {
        var lines = document.ActiveLines.Where(l => l.Round == round).ToList();
        var setup = await _stations.GetAsync(cancellationToken).ConfigureAwait(false);
        var result = SlipPrintResult.Ok;
        foreach (var (station, part) in await RouteAsync(setup, lines, cancellationToken).ConfigureAwait(false))
        {
            var printed = await PrintPartAsync(document, round, part, station, waiterName, cancellationToken)
                .ConfigureAwait(false);
            if (!printed.Success)
            {
                await _failures.AddAsync(new SlipFailure(_ids.NewId(), document.Id, round, station?.Id,
                    station?.Name ?? string.Empty, printed.Message ?? string.Empty, _clock.Now), cancellationToken)
                    .ConfigureAwait(false);
                if (result.Success) result = printed;
            }
            if (station is not null && _board is not null)
                await _board.AddAsync(new KitchenTicket(_ids.NewId(), document.Id, round, station.Id, station.Name,
                    document.TableName, waiterName, document.Guests, null, _clock.Now, null,
                    part.Select(l => new KitchenTicketLine(l.Id, l.Name, l.Quantity, l.Comment, false)).ToList()),
                    cancellationToken).ConfigureAwait(false);
        }
        if (!setup.IsEmpty && await _settings.GetBoolAsync(StationPrinterSetup.FullOrderKey, false, cancellationToken).ConfigureAwait(false))
        {
            // The table's copy of the whole round on the till's own printer, each item with its parts (child lines).
            var ids = lines.Select(l => l.Id).ToHashSet();
            var parts = lines.Where(l => l.ParentLineId is { } p && ids.Contains(p)).GroupBy(l => l.ParentLineId!.Value)
                .ToDictionary(g => g.Key, g => (IReadOnlyList<string>)g.Select(l => l.Name).ToList());
            var full = await _slips.PrintFullOrderAsync(document, round, lines.Where(l => l.ParentLineId is not { } p || !ids.Contains(p)).ToList(),
                parts, waiterName, _clock.Now, null, null, cancellationToken).ConfigureAwait(false);
            if (result.Success) result = full;
        }
        return result;
    }

    /// <summary>The slips of the bill that did not print.</summary>
    public Task<IReadOnlyList<SlipFailure>> FailedAsync(Guid documentId, CancellationToken cancellationToken = default) =>
        _failures.OpenAsync(documentId, cancellationToken);

    /// <summary>Prints a failed slip again; once it prints, the failure is settled.</summary>
    public async Task<SlipPrintResult> ReprintAsync(Document document, SlipFailure failure, string waiterName,
        CancellationToken cancellationToken = default)
    {
        var setup = await _stations.GetAsync(cancellationToken).ConfigureAwait(false);
        var lines = document.ActiveLines.Where(l => l.Round == failure.Round).ToList();
        var routed = await RouteAsync(setup, lines, cancellationToken).ConfigureAwait(false);
        var (station, part) = routed.FirstOrDefault(r => r.Station?.Id == failure.StationId);
        var printed = part is null ? SlipPrintResult.Ok
            : await PrintPartAsync(document, failure.Round, part, station, waiterName, cancellationToken).ConfigureAwait(false);
        if (printed.Success)
            await _failures.ResolveAsync(failure.Id, _clock.Now, cancellationToken).ConfigureAwait(false);
        return printed;
    }

    private async Task<SlipPrintResult> PrintPartAsync(Document document, int round, IReadOnlyList<DocumentLine> part,
        KitchenStation? station, string waiterName, CancellationToken cancellationToken)
    {
        var target = station is null ? null
            : await _settings.GetAsync(PrinterKey(station.Id), cancellationToken).ConfigureAwait(false);
        // Without a printer of its own the station's slip goes on the till's.
        await using var printer = string.IsNullOrWhiteSpace(target) ? null : SlipPrinterFactory.ForTarget(target.Trim());
        return await _slips.PrintStationOrderAsync(document, round, part, station?.Name ?? string.Empty, waiterName, _clock.Now,
            null, printer, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The lines by station; without stations every line goes on one slip.</summary>
    private async Task<List<(KitchenStation? Station, IReadOnlyList<DocumentLine> Lines)>> RouteAsync(StationSetup setup,
        IReadOnlyList<DocumentLine> lines, CancellationToken cancellationToken)
    {
        if (setup.IsEmpty) return lines.Count == 0 ? [] : [(null, lines)];
        var byStation = new Dictionary<long, List<DocumentLine>>();
        var none = new List<DocumentLine>();
        foreach (var line in lines)
        {
            long? stationId = setup.ProductRoutes.TryGetValue(line.ProductId, out var p) ? p : null;
            if (stationId is null
                && await _products.GetProductAsync(line.ProductId, cancellationToken).ConfigureAwait(false) is { GroupId: { } group }
                && setup.GroupRoutes.TryGetValue(group, out var g))
                stationId = g;
            stationId ??= setup.Default?.Id;
            if (stationId is { } id && setup.Stations.Any(s => s.Id == id))
            {
                if (!byStation.TryGetValue(id, out var list)) byStation[id] = list = [];
                list.Add(line);
            }
            else none.Add(line);
        }
        var routed = setup.Stations.Where(s => byStation.ContainsKey(s.Id))
            .Select(s => ((KitchenStation?)s, (IReadOnlyList<DocumentLine>)byStation[s.Id])).ToList();
        if (none.Count > 0) routed.Add((null, none));
        return routed;
    }
}
