/*
 * Maps the single sys_terminal row to an editable settings object. EnsureAsync seeds a default row
 * only when the table is empty, so it must run before LoadAsync on a fresh database, which
 * otherwise throws. LoadAsync reads the first row and fills NULL columns with defaults. SaveAsync
 * writes back only the editable columns, matched by Id. ForClient copies the settings under
 * another id and name with role "Client".
 */
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Data;

/// <summary>Поставки на касата, зачувани во табелата sys_terminal.</summary>
public sealed class TerminalSettings
{
    /// <summary>
    /// Default auto-logout in seconds when the terminal settings have no value.
    /// </summary>
    public const int DefaultAutoLogoutSeconds = 120;

    /// <summary>
    /// SaveAsync matches on this value, so it must be the id of an existing row for an update to
    /// land.
    /// </summary>
    public required Guid Id { get; init; }
    public required string Name { get; set; }
    public required string Role { get; init; }
    public required string Vertical { get; set; }
    public required string DefaultScreenMode { get; set; }
    public required string PosName { get; init; }
    public required bool IsVatPayer { get; set; }
    public required TimeOnly BusinessDayStart { get; set; }
    public required int AutoLogoutSeconds { get; set; }

    /// <summary>
    /// The match ignores case, so "restaurant" also counts.
    /// </summary>
    public bool IsRestaurant => string.Equals(Vertical, "Restaurant", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// With the default of 120 seconds this is two minutes.
    /// </summary>
    public TimeSpan AutoLogout => TimeSpan.FromSeconds(AutoLogoutSeconds);

    /// <summary>
    /// Seeds a default sys_terminal row if none exists.
    /// </summary>
    public static async Task<bool> EnsureAsync(IDbBridge bridge, Guid id, DateTime now, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(bridge);
        // The NOT EXISTS guard checks for any row at all, not this id, so repeated calls seed at
        // most once, and a table holding another id stays unchanged.
        var inserted = await bridge.ExecuteAsync(
            """
            INSERT INTO sys_terminal (id, name, role, vertical, default_screen_mode, pos_name, is_vat_payer,
                          business_day_start, auto_logout_seconds)
            SELECT @id, 'Каса 1', 'Standalone', 'Restaurant', 'Touch', '', 1, '05:00', @autoLogout
            WHERE NOT EXISTS (SELECT 1 FROM sys_terminal);
            """,
            new Dictionary<string, object?>
            {
                ["id"] = id,
                ["autoLogout"] = DefaultAutoLogoutSeconds,
            },
            cancellationToken)
            .ConfigureAwait(false);
        // The bridge result is compared with zero, so true means this call seeded the row.
        return inserted > 0;
    }

    /// <summary>Loads the settings from the sys_terminal row.</summary>
    public static async Task<TerminalSettings> LoadAsync(IDbBridge bridge, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(bridge);
        var result = await bridge.QueryAsync(
                """
                SELECT id, name, role, vertical, default_screen_mode, pos_name, is_vat_payer,
                       business_day_start, auto_logout_seconds
                FROM sys_terminal LIMIT 1;
                """,
            cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        // An empty table means the till was never seeded; callers need EnsureAsync first.
        var row = result.First ?? throw new InvalidOperationException(
            "This till is not activated: sys_terminal is empty.");
        // NULL columns fall back to the seed defaults. For is_vat_payer a NULL makes the lifted
        // comparison null != 0 true, so it reads as a VAT payer. An unparseable day start becomes
        // 05:00.
        return new TerminalSettings
        {
            Id = row.GetGuid("id") ?? Guid.Empty,
            Name = row.GetString("name") ?? string.Empty,
            Role = row.GetString("role") ?? "Standalone",
            Vertical = row.GetString("vertical") ?? "Restaurant",
            DefaultScreenMode = row.GetString("default_screen_mode") ?? "Touch",
            PosName = row.GetString("pos_name") ?? string.Empty,
            IsVatPayer = row.GetInt64("is_vat_payer") != 0,
            BusinessDayStart = ParseTime(row.GetString("business_day_start")),
            AutoLogoutSeconds = row.GetInt32("auto_logout_seconds") ?? DefaultAutoLogoutSeconds,
        };
    }

    /// <summary>
    /// Only vertical, screen mode, day start, auto-logout and the VAT flag are written; name, role
    /// and pos_name keep their stored values.
    /// </summary>
    public async Task SaveAsync(IDbBridge bridge, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(bridge);
        await bridge.ExecuteAsync(
                """
                UPDATE sys_terminal
                   SET vertical = @vertical,
                       default_screen_mode = @screenMode,
                       business_day_start = @dayStart,
                       auto_logout_seconds = @autoLogout,
                       is_vat_payer = @vatPayer
                 WHERE id = @id;
                """,
                new Dictionary<string, object?>
                {
                    ["vertical"] = Vertical,
                    ["screenMode"] = DefaultScreenMode,
                    ["dayStart"] = BusinessDayStart,
                    ["autoLogout"] = AutoLogoutSeconds,
                    ["vatPayer"] = IsVatPayer,
                    ["id"] = Id,
                },
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// A copy of these settings for a client till with its own id and name.
    /// </summary>
    public TerminalSettings ForClient(Guid tillId, string tillName) => new()
    {
        Id = tillId,
        Name = tillName,
        Role = "Client",
        Vertical = Vertical,
        DefaultScreenMode = DefaultScreenMode,
        PosName = PosName,
        IsVatPayer = IsVatPayer,
        BusinessDayStart = BusinessDayStart,
        AutoLogoutSeconds = AutoLogoutSeconds,
    };

    /// <summary>
    /// Null or unparseable text falls back to 05:00, the same start the seeded row uses; TryParse
    /// follows the current culture.
    /// </summary>
    private static TimeOnly ParseTime(string? text)
        => TimeOnly.TryParse(text, out var value) ? value : new TimeOnly(5, 0);
}
