/*
 * Manages cashier accounts in md_user: it lists them, creates local users, edits them, retires
 * them and restores them. Each write first runs the helper checks and then issues its SQL.
 * Validate checks the name and the four-digit PIN, and EnsureLocalAsync allows edits only to
 * locally created rows. PinTakenAsync keeps a PIN unique among active users.
 * EnsureNotTheLastSupervisorAsync requires at least one other active supervisor before a user is
 * demoted or retired. Removed users stay in the table, so their PINs may repeat; only active rows
 * compete for a PIN.
 */
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Data.Stores;

/// <summary>
/// IStaffEditor nad md_user. Само локално создадените (is_local = 1) се менуваат тука;
/// корисник што доаѓа од Stratus се менува таму.
/// </summary>
public sealed class SqliteStaffEditor : IStaffEditor
{
    private readonly IDbBridge _bridge;

    public SqliteStaffEditor(IDbBridge bridge)
    {
        _bridge = bridge;
    }

    public async Task<IReadOnlyList<StaffEntry>> ListAsync(bool includeRetired = false, CancellationToken cancellationToken = default)
    {
        // With includeRetired false, only rows that are neither removed nor inactive are returned.
        // The sort puts current users first, then local users before synced ones, then orders by
        // name.
        var r = await _bridge.QueryAsync(
            "SELECT id, username, display_name, pin, is_supervisor, can_discount, discount_limit, is_local, removed, is_active\r\n" +
            "  FROM md_user\r\n WHERE (@all = 1 OR (removed = 0 AND is_active = 1))\r\n ORDER BY removed, is_local DESC, display_name;",
            new Dictionary<string, object?> { ["all"] = includeRetired }, cancellationToken).ConfigureAwait(false);

        var users = new List<StaffEntry>();
        // The last constructor flag is true when a row is either removed or inactive.
        // DiscountLimit comes from UserInfo.LimitOf, using both can_discount and the stored limit.
        users.AddRange(r.Rows.Select(row => new StaffEntry(
            row.GetInt64("id") ?? 0,
            row.GetString("username") ?? string.Empty,
            row.GetString("display_name") ?? string.Empty,
            row.GetString("pin") ?? string.Empty,
            row.GetBoolean("is_supervisor"),
            row.GetBoolean("can_discount"),
            row.GetBoolean("is_local"),
            row.GetBoolean("removed") || !row.GetBoolean("is_active"))
        { DiscountLimit = UserInfo.LimitOf(row.GetBoolean("can_discount"), row.GetInt64("discount_limit")) }));

        return users;
    }

    public async Task<long> CreateAsync(StaffDraft draft, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // Validation runs before the PIN lookup, so a malformed PIN fails with the format message,
        // not the "taken" one.
        Validate(draft);

        if (await PinTakenAsync(draft.Pin, cancellationToken: cancellationToken).ConfigureAwait(false))
            throw new InvalidOperationException("ПИН-от е веќе зафатен.");

        var displayName = draft.DisplayName.Trim();
        // Username and display name both get the trimmed name. can_discount is true only for a
        // limit above zero. The limit is clamped to 0–99 and truncated: 12.7 becomes 12, 150
        // becomes 99, and −5 becomes 0 with discounts off.
        await _bridge.ExecuteAsync(
            "INSERT INTO md_user (remote_id, is_local, username, display_name, pin,\r\n" +
            "                     is_supervisor, can_discount, discount_limit, is_active, removed, last_change)\r\n" +
            "VALUES (NULL, 1, @username, @name, @pin, @supervisor, @discount, @limit, 1, 0, NULL);",
            new Dictionary<string, object?>
            {
                ["username"] = displayName,
                ["name"] = displayName,
                ["pin"] = draft.Pin.Trim(),
                ["supervisor"] = draft.IsSupervisor,
                ["discount"] = draft.DiscountLimit > 0m,
                ["limit"] = (long)Math.Clamp(draft.DiscountLimit, 0m, 99m),
            }, cancellationToken).ConfigureAwait(false);

        // Bridge-от не враќа id по INSERT — новиот корисник е последниот
        // локален ред со истиот ПИН.
        var lastId = await _bridge.QueryAsync(
            "SELECT id FROM md_user WHERE pin = @pin AND is_local = 1 ORDER BY id DESC LIMIT 1;",
            new Dictionary<string, object?> { ["pin"] = draft.Pin.Trim() },
            cancellationToken).ConfigureAwait(false);
        // The newest local row with that PIN is the one just inserted, because PinTakenAsync
        // rejected any active holder. Returns 0 if no row is found.
        return lastId.First?.GetInt64("id") ?? 0;
    }

    public async Task UpdateAsync(long id, StaffDraft draft, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(draft);
        Validate(draft);
        // Throws before any other check if the user is missing or synced from outside.
        await EnsureLocalAsync(id, cancellationToken).ConfigureAwait(false);

        if (await PinTakenAsync(draft.Pin, id, cancellationToken).ConfigureAwait(false))
            throw new InvalidOperationException("ПИН-от е веќе зафатен.");

        // Keeping the supervisor flag needs no check; only a demotion must leave another active
        // supervisor.
        if (!draft.IsSupervisor)
            await EnsureNotTheLastSupervisorAsync(id, cancellationToken).ConfigureAwait(false);

        var displayName = draft.DisplayName.Trim();
        await _bridge.ExecuteAsync(
            "UPDATE md_user\r\n   SET username = @username, display_name = @name, pin = @pin,\r\n" +
            "       is_supervisor = @supervisor, can_discount = @discount, discount_limit = @limit\r\n WHERE id = @id;",
            new Dictionary<string, object?>
            {
                ["id"] = id,
                ["username"] = displayName,
                ["name"] = displayName,
                ["pin"] = draft.Pin.Trim(),
                ["supervisor"] = draft.IsSupervisor,
                ["discount"] = draft.DiscountLimit > 0m,
                ["limit"] = (long)Math.Clamp(draft.DiscountLimit, 0m, 99m),
            }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Changes only discount_limit, with the same clamping and truncation; can_discount and
    /// locality are not touched or checked.
    /// </summary>
    public Task SetDiscountLimitAsync(long id, decimal limit, CancellationToken cancellationToken = default)
    {
        return _bridge.ExecuteAsync(
            "UPDATE md_user SET discount_limit = @limit WHERE id = @id;",
            new Dictionary<string, object?> { ["id"] = id, ["limit"] = (long)Math.Clamp(limit, 0m, 99m) },
            cancellationToken);
    }

    public async Task RetireAsync(long id, CancellationToken cancellationToken = default)
    {
        await EnsureLocalAsync(id, cancellationToken).ConfigureAwait(false);
        // The supervisor check counts the other active supervisors regardless of this user's own
        // flag.
        await EnsureNotTheLastSupervisorAsync(id, cancellationToken).ConfigureAwait(false);

        await _bridge.ExecuteAsync(
            "UPDATE md_user SET removed = 1 WHERE id = @id;",
            new Dictionary<string, object?> { ["id"] = id }, cancellationToken).ConfigureAwait(false);
    }

    public async Task RestoreAsync(long id, CancellationToken cancellationToken = default)
    {
        await EnsureLocalAsync(id, cancellationToken).ConfigureAwait(false);

        // ПИН-от во меѓувреме можеби го има друг активен корисник —
        // тогаш враќањето се одбива.
        var pin = (await _bridge.QueryAsync(
            "SELECT pin FROM md_user WHERE id = @id;",
            new Dictionary<string, object?> { ["id"] = id }, cancellationToken).ConfigureAwait(false))
            .First?.GetString("pin") ?? string.Empty;
        if (await PinTakenAsync(pin, id, cancellationToken).ConfigureAwait(false))
            throw new InvalidOperationException("ПИН-от во меѓувреме му е даден на друг. Сменете го пред да го вратите корисникот.");

        // Restoring also sets is_active, so a row that was inactive for any reason becomes active
        // again.
        await _bridge.ExecuteAsync(
            "UPDATE md_user SET removed = 0, is_active = 1 WHERE id = @id;",
            new Dictionary<string, object?> { ["id"] = id }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Only active, non-removed rows count as holders. exceptId leaves out the user being edited or
    /// restored, so keeping one's own PIN is allowed. A null pin is searched as an empty string.
    /// </summary>
    public async Task<bool> PinTakenAsync(string pin, long? exceptId = null, CancellationToken cancellationToken = default)
    {
        var result = await _bridge.QueryAsync(
            "SELECT COUNT(*) AS cnt FROM md_user\r\n" +
            " WHERE pin = @pin AND removed = 0 AND is_active = 1\r\n" +
            "   AND (@exceptId IS NULL OR id <> @exceptId);",
            new Dictionary<string, object?> { ["pin"] = (pin ?? string.Empty).Trim(), ["exceptId"] = exceptId },
            cancellationToken).ConfigureAwait(false);
        return (result.First?.GetInt64("cnt") ?? 0) > 0;
    }

    // ── Helpers

    private async Task EnsureLocalAsync(long id, CancellationToken cancellationToken)
    {
        var row = (await _bridge.QueryAsync(
            "SELECT is_local, remote_id FROM md_user WHERE id = @id;",
            new Dictionary<string, object?> { ["id"] = id }, cancellationToken).ConfigureAwait(false)).First;

        if (row is null)
            throw new InvalidOperationException("Корисникот не постои.");
        // A row counts as local only if is_local is set and remote_id is NULL; failing either
        // rejects the change.
        if (!row.GetBoolean("is_local") || row.GetInt64("remote_id") is not null)
            throw new InvalidOperationException("Корисникот доаѓа од Stratus и се менува таму, не на касата.");
    }

    /// <summary>
    /// Мора да остане барем еден друг активен супервизор (локален или од Stratus),
    /// инаку нема кој да влезе во „Администрација“.
    /// </summary>
    private async Task EnsureNotTheLastSupervisorAsync(long id, CancellationToken cancellationToken)
    {
        var result = await _bridge.QueryAsync(
            "SELECT COUNT(*) AS cnt FROM md_user\r\n" +
            " WHERE is_supervisor = 1 AND removed = 0 AND is_active = 1 AND id <> @id;",
            new Dictionary<string, object?> { ["id"] = id }, cancellationToken).ConfigureAwait(false);

        // Zero other active supervisors means the change would leave none, so it is refused.
        if ((result.First?.GetInt64("cnt") ?? 0) == 0)
            throw new InvalidOperationException("Ова е единствениот супервизор. Без супервизор нема влез во „Администрација“.");
    }

    private static void Validate(StaffDraft draft)
    {
        if (string.IsNullOrWhiteSpace(draft.DisplayName))
            throw new InvalidOperationException("Корисникот мора да има име.");

        var pin = (draft.Pin ?? string.Empty).Trim();
        // The trimmed PIN must be exactly four ASCII digits: "0123" passes, but "12a4" and "12345"
        // fail.
        if (pin.Length != 4 || !pin.All(char.IsAsciiDigit))
            throw new InvalidOperationException("ПИН-от мора да биде 4 цифри.");
    }
}
