/*
 * Builds the ordered list of product ids for a terminal's quick buttons and keeps it in a
 * single-slot cache keyed by terminal and business date. GetAsync either reuses that cache or
 * calls BuildAsync and stores the result, then cuts the list to the requested size. BuildAsync
 * puts the pinned layout buttons first, then fills from a best-seller query.
 */
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Data.Stores;

/// <summary>
/// Омилени артикли за брзите копчиња на станицата. Прво доаѓаат закачените копчиња од распоредот.
/// Потоа доаѓаат најпродаваните артикли од затворените фискални сметки во последните 30 дена.
/// </summary>
/// <remarks>
/// Списокот се кешира по станица и работен ден.
/// </remarks>
public sealed class SqliteFavouriteProducts : IFavouriteProducts
{
    /// <summary>
    /// The BETWEEN filter includes both ends, so the window runs from businessDate minus 30 to
    /// businessDate: 31 calendar days.
    /// </summary>
    public const int Days = 30;
    /// <summary>
    /// Limits the SQL result and the best-seller fill. Pinned buttons are added without checking
    /// it.
    /// </summary>
    private const int Depth = 40;

    private readonly IDbBridge _bridge;
    private readonly IQuickLayoutStore _pinned;
    /// <summary>
    /// Null until the first successful build. Only one terminal/date pair is held, so switching
    /// terminals rebuilds.
    /// </summary>
    private (Guid Terminal, DateOnly Date, IReadOnlyList<long> Ranked)? _settled;

    public SqliteFavouriteProducts(IDbBridge bridge, IQuickLayoutStore pinned)
    {
        _bridge = bridge;
        _pinned = pinned;
    }

    public async Task<IReadOnlyList<long>> GetAsync(
        Guid terminalId,
        DateOnly businessDate,
        int max,
        CancellationToken cancellationToken = default)
    {
        // Returns before any query, so the cache is not touched.
        if (max <= 0) return [];

        if (_settled is not { } cached || cached.Terminal != terminalId || cached.Date != businessDate)
        {
            var ranked = await BuildAsync(terminalId, businessDate, cancellationToken).ConfigureAwait(false);
            _settled = (terminalId, businessDate, ranked);
        }

        var list = _settled.Value.Ranked;
        // With 40 cached ids and max 12, the first 12 come back, pinned ones first. A list no
        // longer than max is returned as the cached instance.
        return list.Count > max ? list.Take(max).ToArray() : list;
    }

    private async Task<IReadOnlyList<long>> BuildAsync(
        Guid terminalId,
        DateOnly businessDate,
        CancellationToken cancellationToken)
    {
        var board = new List<long>(Depth);
        var seen = new HashSet<long>();
        foreach (var button in await _pinned.GetAsync(terminalId, cancellationToken).ConfigureAwait(false))
        {
            // Keeps only the first button for a product, in layout order.
            if (seen.Add(button.ProductRemoteId))
                board.Add(button.ProductRemoteId);
        }

        // Најпродаваните артикли од затворените фискални сметки во периодот.
        var bestSellers = await _bridge.QueryAsync(
            @"SELECT l.product_id AS id
  FROM document_line l
  JOIN document d ON d.id = l.document_id
  JOIN md_product p ON p.id = l.product_id
 WHERE d.status = 'Closed'
   AND d.kind = 'Receipt'
   AND d.business_date BETWEEN @from AND @to
   AND l.status = 'Active'
   AND p.removed = 0
 GROUP BY l.product_id
 ORDER BY COUNT(*) DESC, l.product_id
 LIMIT @depth;",
            new Dictionary<string, object?>
            {
                ["from"] = businessDate.AddDays(-Days),
                ["to"] = businessDate,
                ["depth"] = Depth,
            },
            cancellationToken).ConfigureAwait(false);

        foreach (var row in bestSellers.Rows)
        {
            // Rows with a null id are skipped.
            if (row.GetInt64("id") is not { } id) continue;
            // Skips ids already pinned and stops at Depth. With 10 pinned ids, at most 30 best
            // sellers are added.
            if (seen.Add(id) && board.Count < Depth)
                board.Add(id);
        }
        return board;
    }
}
