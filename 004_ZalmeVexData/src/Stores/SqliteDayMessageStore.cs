/*
 * Stores short text notices tied to a business date in day_message. AddAsync saves a notice with a
 * generated id and the clock time. GetForDayAsync lists the active notices for one date in
 * creation order. RemoveAsync only clears is_active, so removed notices stay in the table but are
 * no longer listed.
 */
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Data.Stores;

/// <summary>The day's notices.</summary>
public sealed class SqliteDayMessageStore : IDayMessageStore
{
    /// <summary>
    /// Text longer than this many characters is cut to it, not rejected.
    /// </summary>
    public const int MaxLength = 160;

    private readonly IDbBridge _bridge;
    private readonly IIdGenerator _ids;
    private readonly IClock _clock;

    public SqliteDayMessageStore(IDbBridge bridge, IIdGenerator ids, IClock clock)
    {
        _bridge = bridge;
        _ids = ids;
        _clock = clock;
    }

    public async Task<IReadOnlyList<DayMessage>> GetForDayAsync(DateOnly businessDate, CancellationToken cancellationToken = default)
    {
        // The date is matched as yyyy-MM-dd text, the same format AddAsync writes.
        var result = await _bridge.QueryAsync(
            """
            SELECT id, business_date, text, created_by_user_id, created_at FROM day_message
             WHERE business_date = @date AND is_active = 1
             ORDER BY created_at;
            """,
            new Dictionary<string, object?> { ["date"] = businessDate.ToString("yyyy-MM-dd") },
            cancellationToken).ConfigureAwait(false);
        var messages = new List<DayMessage>();
        // business_date is parsed back from that text; the ! assumes the column is never null.
        messages.AddRange(result.Rows.Select(r => new DayMessage(
            r.GetGuid("id") ?? Guid.Empty,
            DateOnly.Parse(r.GetString("business_date") !),
            r.GetString("text") ?? string.Empty,
            r.GetInt64("created_by_user_id") ?? 0,
            r.GetDateTime("created_at") ?? default)));
        return messages;
    }

    public async Task<DayMessage> AddAsync(DateOnly businessDate, string text, long userId, CancellationToken cancellationToken = default)
    {
        var cleaned = (text ?? string.Empty).Trim();
        if (cleaned.Length == 0)
        {
            throw new ArgumentException("A message needs some text.", nameof(text));
        }
        // After trimming, a 200-character text keeps its first 160 characters.
        if (cleaned.Length > MaxLength)
        {
            cleaned = cleaned[..MaxLength];
        }
        // The returned message carries the possibly cut text and the same id and time that are
        // inserted.
        var message = new DayMessage(_ids.NewId(), businessDate, cleaned, userId, _clock.Now);
        await _bridge.ExecuteAsync(
            "INSERT INTO day_message (id, business_date, text, created_by_user_id, created_at, is_active)" + "\n" +
            "VALUES (@id, @date, @text, @user, @at, 1);",
            new Dictionary<string, object?>
            {
                ["id"] = message.Id,
                ["date"] = businessDate.ToString("yyyy-MM-dd"),
                ["text"] = message.Text,
                ["user"] = userId,
                ["at"] = message.CreatedAt,
            },
            cancellationToken).ConfigureAwait(false);
        return message;
    }

    /// <summary>
    /// Soft removal: the row stays with is_active = 0, and an id with no row changes nothing in the
    /// table.
    /// </summary>
    public Task RemoveAsync(Guid id, CancellationToken cancellationToken = default) =>
        _bridge.ExecuteAsync(
            "UPDATE day_message SET is_active = 0 WHERE id = @id;",
            new Dictionary<string, object?> { ["id"] = id },
            cancellationToken);
}
