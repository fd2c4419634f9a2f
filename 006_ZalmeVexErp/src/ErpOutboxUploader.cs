using System.Text.Json;
using Microsoft.Extensions.Logging;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Erp;

/// <summary>
/// Sends what the till recorded from the local outbox to the ERP: customers, closed
/// documents and daily fiscal closures. Each item stays in the outbox until the ERP
/// answers, and an accepted item is marked as sent so it never goes twice.
/// </summary>
public sealed class ErpOutboxUploader
{
    /// <summary>How many outbox rows of one kind are read per pass</summary>
    public const int BatchSize = 10;

    /// <summary>The order of sending - a document cannot go before its customer</summary>
    public static readonly string[] EntityTypes = ["Customer", "Document", "FiscalClosure"];

    /// <summary>Longest wait between two attempts</summary>
    private const int LongestWaitSeconds = 1800;

    // Only one pass over the outbox at a time, so that one row is not sent twice.
    private static readonly SemaphoreSlim OnePassAtATime = new(1, 1);

    private readonly ErpClient _client;
    private readonly IDbBridge _bridge;
    private readonly IClock? _clock;
    private readonly ILogger<ErpOutboxUploader>? _log;

    /// <param name="client">ERP API client</param>
    /// <param name="bridge">The local outbox database</param>
    /// <param name="clock">Replaces the clock in tests</param>
    /// <param name="log">Logger</param>
    public ErpOutboxUploader(ErpClient client, IDbBridge bridge, IClock? clock = null,
                             ILogger<ErpOutboxUploader>? log = null)
    {
        _client = client;
        _bridge = bridge;
        _clock = clock;
        _log = log;
    }

    /// <summary>Current time</summary>
    private DateTime Now => _clock?.Now ?? DateTime.Now;

    /// <summary>How many items have not been sent yet</summary>
    /// <param name="cancellationToken">Cancels the query</param>
    public async Task<int> PendingCountAsync(CancellationToken cancellationToken = default)
    {
        var result = await _bridge.QueryAsync(
            "SELECT COUNT(*) AS cnt FROM outbox\n"
          + " WHERE sent_at IS NULL AND status <> 'Rejected'\n"
          + "   AND entity_type IN ('Customer', 'Document', 'FiscalClosure');",
            cancellationToken: cancellationToken).ConfigureAwait(false);
        // With no row returned the count is 0; a count beyond int range would not fit.
        return (int?)result.First?.GetInt64("cnt") ?? 0;
    }

    /// <summary>Records when the till was first linked to the ERP</summary>
    /// <remarks>An existing value is kept.</remarks>
    public Task EnsureConnectedAtAsync(CancellationToken cancellationToken = default)
        => _bridge.ExecuteAsync(
            "INSERT INTO sys_setting (key, value) VALUES (@key, @now)\n"
            + "ON CONFLICT (key) DO UPDATE SET value = excluded.value WHERE IFNULL(sys_setting.value, '') = '';",
            new Dictionary<string, object?> { ["key"] = "erp.connected_at", ["now"] = Now },
            cancellationToken);

    /// <summary>One pass over the outbox</summary>
    /// <param name="info">What the ERP accepts; null when not known</param>
    /// <param name="cancellationToken">Cancels the pass</param>
    /// <returns>How many items the ERP accepted during this call</returns>
    public async Task<int> RunAsync(ErpInfo? info, CancellationToken cancellationToken = default)
    {
        // The semaphore is static, so it serialises passes across every instance in the process,
        // not just this one.
        await OnePassAtATime.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Items from before the link to the ERP are not sent.
            await SkipHistoryAsync(cancellationToken).ConfigureAwait(false);

            var total = 0;
            // The order matters. Customers go first so that their erp_id is set before documents
            // in the same pass need it; a document still waiting for its customer is only delayed,
            // not skipped.
            total += await UploadCustomersAsync(info, cancellationToken).ConfigureAwait(false);
            total += await UploadDocumentsAsync(cancellationToken).ConfigureAwait(false);
            total += await UploadClosuresAsync(info, cancellationToken).ConfigureAwait(false);
            return total;
        }
        finally
        {
            OnePassAtATime.Release();
        }
    }

    // --- Uploads --------------------------------------------------------------

    private async Task<int> UploadCustomersAsync(ErpInfo? info, CancellationToken cancellationToken)
    {
        var rows = await ReadQueueAsync("Customer", cancellationToken).ConfigureAwait(false);
        if (rows.Count == 0)
        {
            return 0;
        }

        // With info unknown (null), customers are still sent. Rows are only skipped when the ERP
        // is known not to accept customers.
        if (info != null && !info.Can("customers"))
        {
            await MarkSkippedAsync(rows, "ERP не прима купувачи од касата", cancellationToken).ConfigureAwait(false);
            return 0;
        }

        var accepted = 0;
        foreach (var row in rows)
        {
            var item = await ReadCustomerAsync(row.EntityId, cancellationToken).ConfigureAwait(false);
            if (item == null)
            {
                await MarkSkippedAsync([row], "Купувачот не постои", cancellationToken).ConfigureAwait(false);
                continue;
            }

            var call = await _client.PostAsync("customers", new { customers = new[] { item } }, cancellationToken)
                .ConfigureAwait(false);
            var (got, stop) = await ApplyAsync(row, call, "customer", cancellationToken).ConfigureAwait(false);
            accepted += got;
            if (stop)
            {
                break;
            }
        }

        return accepted;
    }

    private async Task<int> UploadDocumentsAsync(CancellationToken cancellationToken)
    {
        var rows = await ReadQueueAsync("Document", cancellationToken).ConfigureAwait(false);
        var accepted = 0;
        foreach (var row in rows)
        {
            var (item, reason) = await ReadDocumentAsync(row.EntityId, cancellationToken).ConfigureAwait(false);
            // A reason means the document is closed but cannot go yet (unknown product or customer
            // not yet accepted). It is delayed with the growing wait instead of being skipped, so
            // it is sent once the missing ERP ids appear.
            if (reason != null)
            {
                // Held back for now; tried again later
                await MarkAttemptAsync(row, reason, true, cancellationToken).ConfigureAwait(false);
                continue;
            }

            // The query only finds documents with status Closed, so a null item here covers both a
            // missing document and one not closed; either way the row is skipped for good.
            if (item == null)
            {
                await MarkSkippedAsync([row], "Сметката не е затворена", cancellationToken).ConfigureAwait(false);
                continue;
            }

            var call = await _client.PostAsync("documents", new { documents = new[] { item } }, cancellationToken)
                .ConfigureAwait(false);
            var (got, stop) = await ApplyAsync(row, call, "document", cancellationToken).ConfigureAwait(false);
            accepted += got;
            if (stop)
            {
                break;
            }
        }

        return accepted;
    }

    private async Task<int> UploadClosuresAsync(ErpInfo? info, CancellationToken cancellationToken)
    {
        var rows = await ReadQueueAsync("FiscalClosure", cancellationToken).ConfigureAwait(false);
        if (rows.Count == 0)
        {
            return 0;
        }

        // With unknown info, closures are left pending and untouched. Customers behave
        // differently: they are sent when info is null and skipped only when the ERP is known not
        // to accept them.
        if (info == null || !info.Can("closures"))
        {
            if (info != null)
            {
                await MarkSkippedAsync(rows, "ERP не прима дневни извештаи", cancellationToken).ConfigureAwait(false);
            }

            return 0;
        }

        var accepted = 0;
        foreach (var row in rows)
        {
            var item = await ReadClosureAsync(row.EntityId, cancellationToken).ConfigureAwait(false);
            if (item == null)
            {
                await MarkSkippedAsync([row], "Извештајот не постои", cancellationToken).ConfigureAwait(false);
                continue;
            }

            var call = await _client.PostAsync("closures", new { closures = new[] { item } }, cancellationToken)
                .ConfigureAwait(false);
            var (got, stop) = await ApplyAsync(row, call, "closure", cancellationToken).ConfigureAwait(false);
            accepted += got;
            if (stop)
            {
                break;
            }
        }

        return accepted;
    }

    /// <summary>Applies the ERP's answer to one outbox row</summary>
    /// <param name="row">Outbox row</param>
    /// <param name="call">Result of the client call</param>
    /// <param name="what">What was sent - customer, document or closure</param>
    /// <param name="cancellationToken">Cancels the update</param>
    /// <returns>How many were accepted and whether the rest of the batch must stop</returns>
    private async Task<(int accepted, bool stop)> ApplyAsync(OutboxRow row, ErpCall<ErpResults> call,
                                                             string what, CancellationToken cancellationToken)
    {
        switch (call.Outcome)
        {
            // Busy is not counted as an attempt and does not stop the batch; the row is retried on
            // the next pass with no wait.
            case ErpOutcome.Busy:
                await MarkAttemptAsync(row, call.Message, false, cancellationToken).ConfigureAwait(false);
                return (0, false);

            case ErpOutcome.Ok:
                // The answer carries a list of results and the row is matched by its local id,
                // ignoring case. An Ok answer with no matching result is counted as an attempt and
                // delayed rather than marked sent.
                var result = call.Value!.Results.FirstOrDefault(r =>
                    string.Equals(r.ClientId, row.EntityId, StringComparison.OrdinalIgnoreCase));
                if (result == null)
                {
                    await MarkAttemptAsync(row, "ERP не одговори за оваа ставка", true, cancellationToken)
                        .ConfigureAwait(false);
                    return (0, false);
                }

                if (result.IsStored)
                {
                    // The row is marked sent before the invoice or customer id is stored. If one
                    // of the later writes fails, the row is still not sent again.
                    await MarkSentAsync(row, result.Id, cancellationToken).ConfigureAwait(false);
                    // The ERP's invoice number and PDF link for the document
                    if (what == "document" && result.Invoice is { Number.Length: > 0 } invoice)
                    {
                        await _bridge.ExecuteAsync(
                            "INSERT INTO erp_invoice (document_id, number, pdf_url, received_at) VALUES (@id, @number, @pdf, @at)\n"
                          + "ON CONFLICT (document_id) DO UPDATE SET number = excluded.number, pdf_url = excluded.pdf_url;",
                            new Dictionary<string, object?>
                            {
                                ["id"] = row.EntityId, ["number"] = invoice.Number,
                                ["pdf"] = invoice.PdfUrl, ["at"] = Now,
                            },
                            cancellationToken).ConfigureAwait(false);
                    }

                    // The customer's ERP id, needed before its documents can be sent
                    if (what == "customer" && !string.IsNullOrWhiteSpace(result.Id))
                    {
                        // ReadDocumentAsync holds back a document whose customer has no erp_id, so
                        // documents of this customer can only go out after this write.
                        await _bridge.ExecuteAsync(
                            "UPDATE customer SET erp_id = @erpId WHERE id = @id;",
                            new Dictionary<string, object?> { ["erpId"] = result.Id, ["id"] = row.EntityId },
                            cancellationToken).ConfigureAwait(false);
                    }

                    return (1, false);
                }

                if (result.IsRejected)
                {
                    _log?.LogWarning("ERP rejected {What} {Id}: {Message}", what, row.EntityId, result.Message);
                    await MarkRejectedAsync(row, result.Message ?? "ERP го одби", cancellationToken)
                        .ConfigureAwait(false);
                    return (0, false);
                }

                // A result that is neither stored nor rejected is treated as a temporary refusal
                // by the ERP: counted and delayed.
                await MarkAttemptAsync(row, result.Message ?? "ERP: обиди се подоцна", true, cancellationToken)
                    .ConfigureAwait(false);
                return (0, false);

            // An answer that cannot be read marks the row as rejected, so it is never sent again
            // and drops out of PendingCountAsync.
            case ErpOutcome.Malformed:
                await MarkRejectedAsync(row, call.Message, cancellationToken).ConfigureAwait(false);
                return (0, false);

            // Any outcome not listed here is handled as a network failure. It is not counted as an
            // attempt, and returning stop ends this kind's batch so the remaining rows are not
            // tried against a link that just failed.
            default:
                // Network failure - the rest of the batch waits for the next pass
                await MarkAttemptAsync(row, call.Message, false, cancellationToken).ConfigureAwait(false);
                return (0, true);
        }
    }

    // --- Reading the items in the shape the ERP expects ------------------------
    //
    // Dates are sent as strings, amounts in minor units.

    /// <summary>The customer row; null when it does not exist</summary>
    private async Task<object?> ReadCustomerAsync(string id, CancellationToken cancellationToken)
    {
        var row = (await _bridge.QueryAsync(
            "SELECT id, name, edb, address, city FROM customer WHERE id = @id;",
            new Dictionary<string, object?> { ["id"] = id }, cancellationToken).ConfigureAwait(false)).First;
        if (row == null)
        {
            return null;
        }

        return new
        {
            id = row.GetString("id") ?? string.Empty,
            name = row.GetString("name") ?? string.Empty,
            edb = row.GetString("edb") ?? string.Empty,
            address = row.GetString("address") ?? string.Empty,
            city = row.GetString("city") ?? string.Empty,
        };
    }

    /// <summary>The closed document with its lines and payments</summary>
    /// <param name="id">Row of the document table</param>
    /// <param name="cancellationToken">Cancels the query</param>
    /// <returns>(Document, reason for holding it back - the document is null in that case)</returns>
    internal async Task<(object? item, string? reason)> ReadDocumentAsync(string id, CancellationToken cancellationToken)
    {
        var row = (await _bridge.QueryAsync(
            "SELECT d.id, d.kind, d.number, d.business_date, d.opened_at, d.closed_at, d.fiscal_mode,\n"
          + "       d.table_name, d.total_minor, d.customer_id, d.original_document_id,\n"
          + "       (SELECT j.slip_number FROM fiscal_print_job j\n"
          + "         WHERE j.document_id = d.id AND j.state = 'Printed') AS slip_number,\n"
          + "       u.erp_id AS user_erp_id, IFNULL(u.display_name, '') AS user_name,\n"
          + "       c.erp_id AS customer_erp_id\n"
          + "  FROM document d\n"
          + "  LEFT JOIN md_user u ON u.id = d.owner_user_id\n"
          + "  LEFT JOIN customer c ON c.id = d.customer_id\n"
          + " WHERE d.id = @id AND d.status = 'Closed';",
            new Dictionary<string, object?> { ["id"] = id }, cancellationToken).ConfigureAwait(false)).First;
        if (row == null)
        {
            return (null, null);
        }

        var lines = await _bridge.QueryAsync(
            "SELECT l.id, l.parent_line_id, l.comment, p.erp_id AS product_erp_id, l.name, l.quantity,\n"
          + "       l.unit_price_minor, l.discount_percent, l.discount_amount, l.vat_group, l.vat_rate, l.total_minor\n"
          + "  FROM document_line l\n"
          + "  LEFT JOIN md_product p ON p.id = l.product_id\n"
          + " WHERE l.document_id = @id AND l.status = 'Active'\n"
          + " ORDER BY l.line_no;",
            new Dictionary<string, object?> { ["id"] = id }, cancellationToken).ConfigureAwait(false);

        // Every line needs a product known to the ERP
        if (lines.Rows.Any(l => string.IsNullOrEmpty(l.GetString("product_erp_id"))))
        {
            return (null, "Продукт на сметката не е од ERP");
        }

        // A document with a customer waits until the ERP has accepted that customer
        if (row.GetString("customer_id") != null && string.IsNullOrEmpty(row.GetString("customer_erp_id")))
        {
            return (null, "Купувачот уште не е примен во ERP");
        }

        var payments = await _bridge.QueryAsync(
            "SELECT type, amount_minor, tendered_minor, change_minor FROM document_payment WHERE document_id = @id;",
            new Dictionary<string, object?> { ["id"] = id }, cancellationToken).ConfigureAwait(false);

        var mode = row.GetString("fiscal_mode") ?? "Fiscal";
        // Void, WriteOff and StockTake keep their own type whatever the fiscal mode; any other
        // kind becomes invoice or receipt depending on the mode.
        var type = (row.GetString("kind") ?? "Receipt") switch
        {
            "Void" => "void",
            "WriteOff" => "writeOff",
            "StockTake" => "stockTake",
            _ => mode == "Invoice" ? "invoice" : "receipt",
        };
        // Only a positive slip number is sent; zero, a negative value or no printed job all send
        // null.
        var slip = row.GetInt32("slip_number");

        // A correction line points at the position of its parent line in the list
        var position = lines.Rows
            .Select((l, i) => (id: l.GetString("id") ?? string.Empty, i))
            .ToDictionary(x => x.id, x => x.i);
        // A parent line id that is null, or that is not among the active lines read above, gives
        // no correction slot.
        int? Slot(string? parent) => parent != null && position.TryGetValue(parent, out var at) ? at : null;

        var item = new
        {
            id = row.GetString("id") ?? string.Empty,
            type,
            originalId = row.GetString("original_document_id"),
            number = row.GetInt32("number") ?? 0,
            businessDate = row.GetString("business_date") ?? string.Empty,
            openedAt = Stamp(row.GetDateTime("opened_at")),
            closedAt = Stamp(row.GetDateTime("closed_at")),
            user = new { id = row.GetString("user_erp_id") ?? string.Empty, name = row.GetString("user_name") ?? string.Empty },
            table = row.GetString("table_name") ?? string.Empty,
            fiscal = new
            {
                mode = mode switch { "NonFiscal" => "nonFiscal", "Invoice" => "invoice", _ => "fiscal" },
                slip = slip is > 0 ? slip : null,
            },
            partner = row.GetString("customer_erp_id"),
            lines = lines.Rows.Select(l => new
            {
                productId = l.GetString("product_erp_id") ?? string.Empty,
                name = l.GetString("name") ?? string.Empty,
                quantity = l.GetInt64("quantity") ?? 0,
                unitPrice = l.GetInt64("unit_price_minor") ?? 0,
                discountPercent = l.GetInt64("discount_percent") ?? 0,
                discount = l.GetInt64("discount_amount") ?? 0,
                taxGroup = ErpVat.Normalize(l.GetString("vat_group")),
                vat = l.GetInt64("vat_rate") ?? 0,
                amount = l.GetInt64("total_minor") ?? 0,
                correction = Slot(l.GetString("parent_line_id")),
                note = l.GetString("comment"),
            }).ToList(),
            payments = payments.Rows.Select(p => new
            {
                type = (p.GetString("type") ?? "Cash").ToLowerInvariant(),
                amount = p.GetInt64("amount_minor") ?? 0,
                tendered = p.GetInt64("tendered_minor") ?? 0,
                change = p.GetInt64("change_minor") ?? 0,
            }).ToList(),
            total = row.GetInt64("total_minor") ?? 0,
        };
        return (item, null);
    }

    /// <summary>The daily closure with its totals per tax group</summary>
    /// <param name="id">Row of the fiscal_closure table</param>
    /// <param name="cancellationToken">Cancels the query</param>
    private async Task<object?> ReadClosureAsync(string id, CancellationToken cancellationToken)
    {
        var row = (await _bridge.QueryAsync(
            "SELECT id, device_id, business_date, z_number, totals_json, created_at FROM fiscal_closure WHERE id = @id;",
            new Dictionary<string, object?> { ["id"] = id }, cancellationToken).ConfigureAwait(false)).First;
        if (row == null)
        {
            return null;
        }

        var totals = ClosureTotals(row.GetString("totals_json"));

        return new
        {
            id = row.GetString("id") ?? string.Empty,
            type = "z",
            businessDate = row.GetString("business_date") ?? string.Empty,
            closedAt = Stamp(row.GetDateTime("created_at")),
            number = row.GetInt32("z_number") ?? 0,
            device = row.GetString("device_id") ?? string.Empty,
            sales = totals.Select(t => new { vat = t.Key, amount = t.Value }).ToList(),
            total = totals.Values.Sum(),
        };
    }

    /// <summary>Turnover per tax group from the closure's JSON, in minor units</summary>
    /// <remarks>Groups with no turnover are left out.</remarks>
    private static Dictionary<string, long> ClosureTotals(string? json)
    {
        var result = new Dictionary<string, long>();
        if (string.IsNullOrWhiteSpace(json))
        {
            return result;
        }

        try
        {
            var parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? [];
            // Only these four tax-group keys are read; any other key in the JSON is ignored.
            foreach (var key in new[] { "A", "B", "V", "G" })
            {
                if (parsed.TryGetValue(key, out var text)
                    && decimal.TryParse(text, System.Globalization.NumberStyles.Number,
                                        System.Globalization.CultureInfo.InvariantCulture, out var dinar)
                    && dinar != 0m)
                {
                    // Each amount is a decimal string in major units; ×100 with away-from-zero
                    // rounding gives minor units, so "12.345" becomes 1235 and "-0.005" becomes
                    // -1. A key that is missing, unreadable or zero leaves that group out of sales
                    // and out of the total.
                    result[key] = (long)Math.Round(dinar * 100m, MidpointRounding.AwayFromZero);
                }
            }
        }
        catch (JsonException)
        {
            // Damaged JSON - the closure goes without totals
        }

        return result;
    }

    /// <summary>Local time as an ISO 8601 string with offset</summary>
    private static string? Stamp(DateTime? value)
    {
        // The stored value is taken as local time whatever its Kind, so the offset written is the
        // till's local offset at that moment.
        return value is { } v
            ? new DateTimeOffset(DateTime.SpecifyKind(v, DateTimeKind.Local))
                .ToString("yyyy-MM-ddTHH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture)
            : null;
    }

    // --- outbox ---------------------------------------------------------------

    /// <summary>Marks items created before the link to the ERP as skipped</summary>
    private Task SkipHistoryAsync(CancellationToken cancellationToken)
        => _bridge.ExecuteAsync(
            "UPDATE outbox SET status = 'Skipped', sent_at = @now, last_error = 'Пред поврзувањето со ERP - не се праќа'\n"
          + " WHERE entity_type IN ('Customer', 'Document', 'FiscalClosure') AND sent_at IS NULL\n"
          + "   AND created_at < (SELECT value FROM sys_setting WHERE key = @key AND IFNULL(value, '') <> '');",
            new Dictionary<string, object?> { ["now"] = Now, ["key"] = "erp.connected_at" },
            cancellationToken);

    /// <summary>Pending outbox rows of one kind whose wait is over</summary>
    private async Task<List<OutboxRow>> ReadQueueAsync(string entityType, CancellationToken cancellationToken)
    {
        var result = await _bridge.QueryAsync(
            "SELECT id, entity_id, attempts FROM outbox\n"
          + " WHERE sent_at IS NULL AND status <> 'Rejected' AND entity_type = @type\n"
          + "   AND (next_attempt_at IS NULL OR next_attempt_at <= @now)\n"
          + " ORDER BY priority, created_at\n"
          + " LIMIT @limit;",
            new Dictionary<string, object?> { ["type"] = entityType, ["limit"] = BatchSize, ["now"] = Now },
            cancellationToken).ConfigureAwait(false);
        // A missing id becomes Guid.Empty and a missing attempts value becomes 0.
        return result.Rows.Select(r => new OutboxRow(r.GetGuid("id") ?? Guid.Empty, r.GetString("entity_id") ?? string.Empty,
            (int?)r.GetInt64("attempts") ?? 0)).ToList();
    }

    /// <summary>Marks the row as sent with the ERP's id</summary>
    /// <param name="row">Outbox row</param>
    /// <param name="erpId">ID in the ERP</param>
    /// <param name="cancellationToken">Cancels the update</param>
    private Task MarkSentAsync(OutboxRow row, string? erpId, CancellationToken cancellationToken)
        => _bridge.ExecuteAsync(
            "UPDATE outbox SET status = 'Sent', sent_at = @at, erp_id = @erpId, last_error = NULL WHERE id = @id;",
            new Dictionary<string, object?> { ["at"] = Now, ["erpId"] = erpId, ["id"] = row.Id },
            cancellationToken);

    /// <summary>Marks the row as rejected; it is not sent again</summary>
    /// <param name="row">Outbox row</param>
    /// <param name="message">The ERP's reason or the unreadable answer</param>
    /// <param name="cancellationToken">Cancels the update</param>
    private Task MarkRejectedAsync(OutboxRow row, string message, CancellationToken cancellationToken)
        => _bridge.ExecuteAsync(
            "UPDATE outbox SET status = 'Rejected', attempts = attempts + 1, last_error = @error WHERE id = @id;",
            new Dictionary<string, object?> { ["error"] = message, ["id"] = row.Id },
            cancellationToken);

    /// <summary>Marks the rows as skipped; they are not sent</summary>
    /// <param name="rows">Outbox rows</param>
    /// <param name="why">Reason</param>
    /// <param name="cancellationToken">Cancels the update</param>
    private Task MarkSkippedAsync(IEnumerable<OutboxRow> rows, string why, CancellationToken cancellationToken)
        => _bridge.ExecuteBatchAsync(rows.Select(row => new DbCommand(
            "UPDATE outbox SET status = 'Skipped', sent_at = @now, last_error = @why WHERE id = @id;",
            new Dictionary<string, object?> { ["now"] = Now, ["why"] = why, ["id"] = row.Id })).ToList(),
            cancellationToken);

    /// <summary>Records a failed attempt and plans the next one</summary>
    /// <param name="row">Outbox row</param>
    /// <param name="error">Error from the ERP or the network</param>
    /// <param name="theirFault">Counted as an attempt and delayed; otherwise retried on the next pass</param>
    /// <param name="cancellationToken">Cancels the update</param>
    private Task MarkAttemptAsync(OutboxRow row, string error, bool theirFault, CancellationToken cancellationToken)
    {
        var countedAttempts = row.Attempts + 1;
        // The wait grows with the square of the counted attempts, capped at LongestWaitSeconds:
        // attempt 1 waits 5 s, 3 waits 45 s, 10 waits 500 s, and from attempt 19 on (5·19² = 1805)
        // it stays at 1800 s.
        DateTime? next = theirFault
            ? Now.AddSeconds(Math.Min(LongestWaitSeconds, 5 * countedAttempts * countedAttempts))
            : null;
        // When the fault is not theirs, attempts is left unchanged and next_attempt_at is cleared,
        // so the row is picked up again by the very next pass without growing its wait.
        return _bridge.ExecuteAsync(
            "UPDATE outbox SET attempts = attempts + @counted, last_error = @error, next_attempt_at = @next\n"
          + " WHERE id = @id;",
            new Dictionary<string, object?>
            {
                ["counted"] = theirFault ? 1 : 0,
                ["error"] = error,
                ["next"] = next,
                ["id"] = row.Id,
            },
            cancellationToken);
    }

    /// <summary>One row of the outbox</summary>
    /// <param name="Id">Outbox row id</param>
    /// <param name="EntityId">ID of the local entity</param>
    /// <param name="Attempts">How many attempts were counted so far</param>
    private sealed record OutboxRow(Guid Id, string EntityId, int Attempts);
}
