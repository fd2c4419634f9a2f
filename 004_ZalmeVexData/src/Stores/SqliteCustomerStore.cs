/*
 * Searches, reads and creates customers in the customer table. All reads map rows through Map;
 * SearchAsync and FindByEdbAsync skip removed customers, while GetAsync returns the row
 * regardless. CreateAsync inserts a customer row with a generated id and the current clock time.
 * It then inserts an outbox row carrying a JSON payload of the same trimmed fields. It returns a
 * CustomerInfo built from its inputs rather than read back from the table.
 */
using System.Text.Json;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Data.Stores;

/// <summary>Customers: names, EDB, address, VAT-payer status.</summary>
public sealed class SqliteCustomerStore : ICustomerStore
{
    private readonly IDbBridge _bridge;
    private readonly IIdGenerator _ids;
    private readonly IClock _clock;

    public SqliteCustomerStore(IDbBridge bridge, IIdGenerator ids, IClock clock)
    {
        _bridge = bridge;
        _ids = ids;
        _clock = clock;
    }

    public async Task<IReadOnlyList<CustomerInfo>> SearchAsync(string text, int limit = 50, CancellationToken cancellationToken = default)
    {
        // The input is trimmed, lowercased and wrapped in %, so "Ana " becomes "%ana%"; null or
        // blank text gives "%%", which the query treats as no filter, listing all active customers
        // up to limit.
        var pattern = "%" + (text ?? string.Empty).Trim().ToLowerInvariant() + "%";
        var result = await _bridge.QueryAsync(
            """
            SELECT id, remote_id, code, name, edb, address, city, is_vat_payer, phone, email
              FROM customer
             WHERE removed = 0
               AND (@pattern = '%%' OR search_key LIKE @pattern)
             ORDER BY name
             LIMIT @limit;
            """,
            new Dictionary<string, object?> { ["pattern"] = pattern, ["limit"] = limit },
            cancellationToken).ConfigureAwait(false);
        var customers = new List<CustomerInfo>();
        customers.AddRange(result.Rows.Select(Map));
        return customers;
    }

    public async Task<CustomerInfo?> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // Unlike the search, this lookup does not filter on removed, so a removed customer is
        // still returned by id.
        var result = await _bridge.QueryAsync(
            """
            SELECT id, remote_id, code, name, edb, address, city, is_vat_payer, phone, email
              FROM customer WHERE id = @id;
            """,
            new Dictionary<string, object?> { ["id"] = id },
            cancellationToken).ConfigureAwait(false);
        var row = result.First;
        return row is null ? null : Map(row);
    }

    public async Task<CustomerInfo?> FindByEdbAsync(string edb, CancellationToken cancellationToken = default)
    {
        var trimmed = (edb ?? string.Empty).Trim();
        // A blank EDB returns null without a query, so it never matches customers stored with an
        // empty edb.
        if (trimmed.Length == 0)
        {
            return null;
        }
        // LIMIT 1 with no ordering takes any one of the active customers that share the EDB.
        var result = await _bridge.QueryAsync(
            """
            SELECT id, remote_id, code, name, edb, address, city, is_vat_payer, phone, email
              FROM customer WHERE removed = 0 AND edb = @edb LIMIT 1;
            """,
            new Dictionary<string, object?> { ["edb"] = trimmed },
            cancellationToken).ConfigureAwait(false);
        var row = result.First;
        return row is null ? null : Map(row);
    }

    public async Task<CustomerInfo> CreateAsync(string name, string? edb, string? address, string? city,
        string? phone, string? email, long userId, CancellationToken cancellationToken = default)
    {
        var trimmedName = (name ?? string.Empty).Trim();
        if (trimmedName.Length == 0)
        {
            throw new ArgumentException("A customer needs a name.", nameof(name));
        }
        // The generated id also becomes the customer code, in its string form.
        var id = _ids.NewId();
        var now = _clock.Now;
        // The customer is a VAT payer exactly when a non-blank EDB was given; origin is 'Till',
        // and last_change is the clock time as yyyyMMddHHmmss text.
        await _bridge.ExecuteAsync(
            """
            INSERT INTO customer (id, code, name, edb, address, city, phone, email, is_vat_payer, origin,
                                  created_by_user_id, created_at, removed, last_change, search_key)
            VALUES (@id, @code, @name, @edb, @address, @city, @phone, @email, @vatPayer, 'Till', @userId, @at, 0,
                    @lastChange, @searchKey);
            """,
            new Dictionary<string, object?>
            {
                ["id"] = id,
                ["code"] = id.ToString(),
                ["name"] = trimmedName,
                ["edb"] = (edb ?? string.Empty).Trim(),
                ["address"] = (address ?? string.Empty).Trim(),
                ["city"] = (city ?? string.Empty).Trim(),
                ["phone"] = (phone ?? string.Empty).Trim(),
                ["email"] = (email ?? string.Empty).Trim(),
                ["vatPayer"] = !string.IsNullOrWhiteSpace(edb),
                ["userId"] = userId,
                ["at"] = now,
                ["lastChange"] = now.ToString("yyyyMMddHHmmss"),
                ["searchKey"] = SearchKey(trimmedName, edb, id.ToString()),
            },
            cancellationToken).ConfigureAwait(false);
        // Records the new customer in the outbox with priority 10 and status Pending; entity_id is
        // the customer id as a string, and the payload carries no code or VAT-payer flag.
        await _bridge.ExecuteAsync(
            "INSERT INTO outbox (id, entity_type, entity_id, priority, payload_json, status, created_at)" + "\n" +
            "VALUES (@id, 'Customer', @entityId, 10, @payload, 'Pending', @createdAt);",
            new Dictionary<string, object?>
            {
                ["id"] = _ids.NewId(),
                ["entityId"] = id.ToString(),
                ["payload"] = JsonSerializer.Serialize(new
                {
                    id,
                    name = trimmedName,
                    edb = (edb ?? string.Empty).Trim(),
                    address = (address ?? string.Empty).Trim(),
                    city = (city ?? string.Empty).Trim(),
                    phone = (phone ?? string.Empty).Trim(),
                    email = (email ?? string.Empty).Trim(),
                }),
                ["createdAt"] = now,
            },
            cancellationToken).ConfigureAwait(false);
        // The result uses the same trimmed inputs as the insert, with no remote_id.
        return new CustomerInfo(id, null, id.ToString(), trimmedName, (edb ?? string.Empty).Trim(),
            (address ?? string.Empty).Trim(), (city ?? string.Empty).Trim(), !string.IsNullOrWhiteSpace(edb),
            (phone ?? string.Empty).Trim(), (email ?? string.Empty).Trim());
    }

    /// <summary>
    /// Joins the name, the untrimmed EDB and the code with spaces in lowercase; a null EDB leaves
    /// an empty slot, giving "ana  &lt;code&gt;".
    /// </summary>
    private static string SearchKey(string name, string? edb, string code) =>
        $"{name} {edb} {code}".ToLowerInvariant();

    /// <summary>
    /// Missing text columns become empty strings and a missing id becomes Guid.Empty.
    /// </summary>
    private static CustomerInfo Map(DbRow row) => new(
        row.GetGuid("id") ?? Guid.Empty,
        row.GetInt64("remote_id"),
        row.GetString("code") ?? string.Empty,
        row.GetString("name") ?? string.Empty,
        row.GetString("edb") ?? string.Empty,
        row.GetString("address") ?? string.Empty,
        row.GetString("city") ?? string.Empty,
        row.GetBoolean("is_vat_payer"),
        row.GetString("phone") ?? string.Empty,
        row.GetString("email") ?? string.Empty);
}
