/*
 * Stores per-day "sold out" marks for products, keyed by product and business day. Day gives every
 * method the same invariant yyyy-MM-dd key text, so GetAsync, SetAsync and ClearAsync match the
 * same rows whatever the current culture. SetAsync keeps the first marking for a day, along with
 * its set_by and set_at. ClearAsync removes that marking.
 */
using System.Globalization;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Data.Stores;

/// <summary>
/// ISoldOutStore cez <see cref="IDbBridge.QueryAsync"/> / ExecuteAsync — ознаки „распродадено“
/// по производ и деловен ден во табелата zalmevex_sold_out; повторното означување се игнорира.
/// </summary>
public sealed class SqliteSoldOutStore : ISoldOutStore
{
    private readonly IDbBridge _bridge;

    public SqliteSoldOutStore(IDbBridge bridge)
    {
        _bridge = bridge;
    }

    /// <summary>
    /// The culture-invariant format keeps the stored key identical across machines with different
    /// regional settings.
    /// </summary>
    private static string Day(DateOnly day)
    {
        return day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    public async Task<IReadOnlyList<long>> GetAsync(DateOnly businessDay, CancellationToken cancellationToken = default)
    {
        var result = await _bridge.QueryAsync(
            "SELECT product_id FROM zalmevex_sold_out WHERE business_day = @day;",
            new Dictionary<string, object?> { ["day"] = Day(businessDay) }, cancellationToken).ConfigureAwait(false);
        var ids = new List<long>();
        // A NULL product_id is read as 0 rather than skipped.
        ids.AddRange(result.Rows.Select(r => r.GetInt64("product_id") ?? 0));
        return ids;
    }

    public Task SetAsync(long productId, DateOnly businessDay, long? userId, DateTime at, CancellationToken cancellationToken = default)
    {
        // If the product is already marked for that day, ON CONFLICT keeps the existing row, so
        // the first user and time are kept. The time is stored as invariant text to the second.
        return _bridge.ExecuteAsync(
            "INSERT INTO zalmevex_sold_out (product_id, business_day, set_by, set_at) VALUES (@product, @day, @user, @at)\n" +
            "ON CONFLICT (product_id, business_day) DO NOTHING;",
            new Dictionary<string, object?>
            {
                ["product"] = productId,
                ["day"] = Day(businessDay),
                ["user"] = userId,
                ["at"] = at.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            }, cancellationToken);
    }

    public Task ClearAsync(long productId, DateOnly businessDay, CancellationToken cancellationToken = default)
    {
        // Clearing a product that is not marked deletes nothing and does not fail.
        return _bridge.ExecuteAsync(
            "DELETE FROM zalmevex_sold_out WHERE product_id = @product AND business_day = @day;",
            new Dictionary<string, object?> { ["product"] = productId, ["day"] = Day(businessDay) }, cancellationToken);
    }
}
