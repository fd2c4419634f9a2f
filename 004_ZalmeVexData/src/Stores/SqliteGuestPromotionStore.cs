/*
 * Stores guest promotion pictures as base64 text in guest_promotion, split by the source column
 * into 'till' rows added one at a time and 'stratus' rows replaced as a whole set. GetAllAsync
 * lists till rows before stratus rows, each group in sort_order. AddAsync appends to the till
 * group, MoveAsync swaps neighbours and renumbers that group, and DeleteAsync removes till rows
 * only. StratusHashesAsync returns the remote key to hash map of the stored stratus set, and
 * ReplaceFromStratusAsync swaps in a new set.
 */
using System.Security.Cryptography;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Data.Stores;

/// <summary>
/// Promotion pictures for guests, kept in <c>guest_promotion</c>: those added at the till come
/// first, followed by the set mirrored from Stratus.
/// </summary>
public sealed class SqliteGuestPromotionStore : IGuestPromotionStore
{
    private readonly IDbBridge _bridge;
    private readonly IIdGenerator _ids;

    public SqliteGuestPromotionStore(IDbBridge bridge, IIdGenerator ids)
    {
        _bridge = bridge;
        _ids = ids;
    }

    public async Task<IReadOnlyList<GuestPromotion>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        // The CASE puts source 'till' first; any other source, 'stratus' included, sorts after it.
        var result = await _bridge.QueryAsync(
            """
            SELECT id, source, remote_key, hash, sort_order, image FROM guest_promotion
             ORDER BY CASE source WHEN 'till' THEN 0 ELSE 1 END, sort_order, id;
            """,
            parameters: null,
            cancellationToken).ConfigureAwait(false);

        // A null source reads as "till".
        return [.. result.Rows.Select(r => new GuestPromotion(
            r.GetGuid("id") ?? Guid.Empty,
            r.GetString("source") ?? "till",
            r.GetString("remote_key"),
            r.GetString("hash"),
            r.GetInt32("sort_order") ?? 0,
            Decode(r.GetString("image"))))];
    }

    /// <summary>
    /// Null, empty or malformed base64 gives an empty array instead of throwing, so one bad row
    /// cannot break the whole list.
    /// </summary>
    private static byte[] Decode(string? base64)
    {
        if (string.IsNullOrEmpty(base64)) return [];
        try { return Convert.FromBase64String(base64); }
        catch (FormatException) { return []; }
    }

    public async Task<GuestPromotion> AddAsync(byte[] jpeg, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(jpeg);

        var last = await _bridge.QueryAsync(
            "SELECT COALESCE(MAX(sort_order), 0) AS last FROM guest_promotion WHERE source = 'till';",
            parameters: null, cancellationToken).ConfigureAwait(false);
        // Next slot after the till group's largest sort_order; COALESCE makes the first picture 1,
        // and a group ending at 4 gives 5.
        var order = (last.First?.GetInt32("last") ?? 0) + 1;

        var id = _ids.NewId();
        // Lowercase hex of the SHA-256 of the bytes, 64 characters. Stratus rows keep the Md5 text
        // they were given instead.
        var hash = Convert.ToHexString(SHA256.HashData(jpeg)).ToLowerInvariant();

        await _bridge.ExecuteAsync(
            """
            INSERT INTO guest_promotion (id, source, hash, sort_order, image, updated_at)
            VALUES (@id, 'till', @hash, @order, @image, @now);
            """,
            new Dictionary<string, object?>
            {
                ["id"] = id,
                ["hash"] = hash,
                ["order"] = order,
                ["image"] = Convert.ToBase64String(jpeg),
                ["now"] = DateTime.UtcNow.ToString("O"),
            },
            cancellationToken).ConfigureAwait(false);

        // Built from local values without reading back; remote key is null for till pictures.
        return new GuestPromotion(id, "till", null, hash, order, jpeg);
    }

    /// <summary>
    /// The source filter leaves stratus rows untouched even when their id is passed.
    /// </summary>
    public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default) =>
        _bridge.ExecuteAsync(
            "DELETE FROM guest_promotion WHERE id = @id AND source = 'till';",
            new Dictionary<string, object?> { ["id"] = id },
            cancellationToken);

    public async Task MoveAsync(Guid id, int by, CancellationToken cancellationToken = default)
    {
        // Only the size of `by` is ignored: its sign gives one step, so 5 and 1 behave alike. An
        // unknown id (index -1) or a step past either end returns without writing. With by = 0 the
        // item swaps with itself, and the group is still renumbered.
        var local = (await GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(p => !p.IsFromStratus).ToList();
        var index = local.FindIndex(p => p.Id == id);
        var target = index + Math.Sign(by);
        if (index < 0 || target < 0 || target >= local.Count) return;

        (local[index], local[target]) = (local[target], local[index]);

        // Rewrites every till row as 1..n in list order. Orders 1, 2, 5 with the last item moved
        // up (-1) become 1, 2, 3 with the last two swapped.
        await _bridge.ExecuteBatchAsync(
            [.. local.Select((p, i) => new DbCommand(
                "UPDATE guest_promotion SET sort_order = @order WHERE id = @id;",
                new Dictionary<string, object?> { ["order"] = i + 1, ["id"] = p.Id }))],
            cancellationToken).ConfigureAwait(false);
    }

    public async Task ReplaceFromStratusAsync(
        IReadOnlyList<(string RemoteId, string? Md5, byte[] Jpeg)> pictures,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(pictures);

        // One batch: the old Stratus set is removed and the new one written together.
        var commands = new List<DbCommand>
        {
            new(
                "DELETE FROM guest_promotion WHERE source = 'stratus';",
                null),
        };

        // The delete sits first in the list, so the inserts follow it, and an empty list still
        // removes every stratus row. Each picture gets a fresh id and a sort_order from its
        // position starting at 1, and its Md5 is stored as given, null included.
        commands.AddRange(pictures.Select((p, i) => new DbCommand(
            """
            INSERT INTO guest_promotion (id, source, remote_key, hash, sort_order, image, updated_at)
            VALUES (@id, 'stratus', @key, @hash, @order, @image, @now);
            """,
            new Dictionary<string, object?>
            {
                ["id"] = _ids.NewId(),
                ["key"] = p.RemoteId,
                ["hash"] = p.Md5,
                ["order"] = i + 1,
                ["image"] = Convert.ToBase64String(p.Jpeg),
                ["now"] = DateTime.UtcNow.ToString("O"),
            })));

        await _bridge.ExecuteBatchAsync(commands, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyDictionary<string, string>> StratusHashesAsync(CancellationToken cancellationToken = default)
    {
        var result = await _bridge.QueryAsync(
            @"SELECT remote_key, hash FROM guest_promotion WHERE source = 'stratus' AND remote_key IS NOT NULL;",
            parameters: null, cancellationToken).ConfigureAwait(false);

        // Rows without a remote_key are skipped, and a null hash reads as empty text. ToDictionary
        // throws if two rows share a remote_key.
        return result.Rows.ToDictionary(r => r.GetString("remote_key")!, r => r.GetString("hash") ?? string.Empty);
    }
}
