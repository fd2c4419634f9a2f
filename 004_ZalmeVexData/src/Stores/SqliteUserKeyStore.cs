/*
 * Links scanned key or card codes to users. Only UserKeyCode.Hash of a code is written to
 * user_key, and lookups match on that hash. A code whose normalised form is under six characters
 * counts as unread: lookup returns null and assignment throws. AssignAsync refuses a hash that
 * another user already holds, so a key leads back to a single person.
 */
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Data.Stores;

/// <summary>Who is holding which key or card, kept in SQLite.</summary>
public sealed class SqliteUserKeyStore : IUserKeyStore
{
    private readonly IDbBridge _bridge;
    public SqliteUserKeyStore(IDbBridge bridge) { _bridge = bridge; }

    public async Task<UserInfo?> FindUserAsync(string code, CancellationToken cancellationToken = default)
    {
        // Rejected before hashing, so a short read never reaches the database.
        if (UserKeyCode.Normalise(code).Length < 6) return null;
        // The join drops keys whose user is removed or inactive, so such a key finds no one even
        // though its row remains.
        var found = await _bridge.QueryAsync("""
            SELECT u.id, u.username, u.display_name, u.is_supervisor, u.can_discount, u.discount_limit
              FROM user_key k
              JOIN md_user u ON u.id = k.user_id
             WHERE k.code_hash = @hash AND u.removed = 0 AND u.is_active = 1;
            """, new Dictionary<string, object?> { ["hash"] = UserKeyCode.Hash(code) }, cancellationToken)
            .ConfigureAwait(false);
        var row = found.First;
        if (row is null) return null;
        // Missing columns fall back to 0 or empty text, and a flag counts as true for any non-zero
        // value. DiscountLimit comes from UserInfo.LimitOf, given the discount flag and the raw
        // limit, which may be null.
        var user = new UserInfo(
            row.GetInt64("id") ?? 0,
            row.GetString("username") ?? string.Empty,
            row.GetString("display_name") ?? string.Empty,
            row.GetInt64("is_supervisor").GetValueOrDefault() != 0,
            row.GetInt64("can_discount").GetValueOrDefault() != 0)
        {
            DiscountLimit = UserInfo.LimitOf(row.GetInt64("can_discount").GetValueOrDefault() != 0,
                                             row.GetInt64("discount_limit")),
        };
        return user;
    }

    public async Task AssignAsync(long userId, string code, long byUserId, DateTime at,
        CancellationToken cancellationToken = default)
    {
        // Same six-character rule as lookup, but here it throws instead of returning quietly.
        if (UserKeyCode.Normalise(code).Length < 6)
            throw new InvalidOperationException("Ова не е прочитан клуч или картичка.");
        var hash = UserKeyCode.Hash(code);
        // LEFT JOIN, so a key whose user row no longer exists still blocks reuse; the message then
        // uses the fallback text in place of a name.
        var existing = await _bridge.QueryAsync(
            """
            SELECT k.user_id, u.display_name FROM user_key k LEFT JOIN md_user u ON u.id = k.user_id
             WHERE k.code_hash = @hash;
            """,
            new Dictionary<string, object?> { ["hash"] = hash }, cancellationToken).ConfigureAwait(false);
        var row = existing.First;
        if (row is not null)
        {
            if (row.GetInt64("user_id") == userId) return; // Pressing Add on a key the same user already holds is a no-op.
            throw new InvalidOperationException(
                $"Овој клуч веќе е доделен на {row.GetString("display_name") ?? "друг корисник"}. Прво отстранете го таму.");
        }
        // Records who assigned the key and when, using the time the caller passed rather than a
        // clock.
        await _bridge.ExecuteAsync(
            """
            INSERT INTO user_key (code_hash, user_id, created_at, created_by_user_id)
            VALUES (@hash, @user, @at, @by);
            """,
            new Dictionary<string, object?> { ["hash"] = hash, ["user"] = userId, ["at"] = at, ["by"] = byUserId },
            cancellationToken).ConfigureAwait(false);
    }

    public async Task<int> CountForUserAsync(long userId, CancellationToken cancellationToken = default)
    {
        var counted = await _bridge.QueryAsync(
            "SELECT COUNT(*) AS n FROM user_key WHERE user_id = @user;",
            new Dictionary<string, object?> { ["user"] = userId }, cancellationToken).ConfigureAwait(false);
        // Counts every key the user holds; a missing result gives 0.
        return (int)(counted.First?.GetInt64("n") ?? 0);
    }

    /// <summary>
    /// Removes all of the user's keys at once; no call here removes a single key.
    /// </summary>
    public Task RemoveForUserAsync(long userId, CancellationToken cancellationToken = default) =>
        _bridge.ExecuteAsync("DELETE FROM user_key WHERE user_id = @user;",
            new Dictionary<string, object?> { ["user"] = userId }, cancellationToken);
}
