using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Stratus;

/// <summary>
/// Sends what the till recorded in the local outbox up to Stratus: customers, closed bills, cash
/// counts, day summaries, the floor plan with its pictures, table QR codes and handled table calls.
/// Each item stays in the outbox until Stratus answers for it by its client id; an accepted or
/// duplicate item is marked sent so it never goes twice, a rejected one is not sent again.
/// </summary>
public sealed class OutboxUploader
{
    /// <summary>How many outbox rows of one kind go in one call.</summary>
    public const int BatchSize = 10;

    /// <summary>The order of sending: a bill cannot go before its customer.</summary>
    public static readonly string[] EntityTypes = ["Customer", "Document", "CashCount", "DaySummary", "FloorPlan", "TableQr", "TableCallHandled"];

    /// <summary>Longest wait between two attempts of an item Stratus turned away.</summary>
    private const int LongestWaitSeconds = 1800;

    // Only one pass over the outbox at a time, so that one row is not sent twice.
    private static readonly SemaphoreSlim OnePassAtATime = new(1, 1);

    private readonly StratusClient _client;
    private readonly IDbBridge _bridge;
    private readonly string? _floorFolder;
    private readonly StratusStatus? _status;
    private readonly ILogger<OutboxUploader>? _log;

    /// <param name="floorFolder">Where the floor plan's pictures are; without it only the plan goes.</param>
    /// <param name="status">Told after each pass whether Stratus answered and how much waits.</param>
    public OutboxUploader(StratusClient client, IDbBridge bridge, string? floorFolder = null,
        StratusStatus? status = null, ILogger<OutboxUploader>? log = null)
    {
        _client = client;
        _bridge = bridge;
        _floorFolder = floorFolder;
        _status = status;
        _log = log;
    }

    /// <summary>How many items wait to be sent.</summary>
    public async Task<int> PendingCountAsync(CancellationToken cancellationToken = default)
    {
        // Holds the same filter as a pass minus next_attempt_at, so items waiting out a retry
        // still count as pending. Rejected items never count.
        var result = await _bridge.QueryAsync(
            $"SELECT COUNT(*) AS cnt FROM outbox WHERE sent_at IS NULL AND status <> 'Rejected' AND entity_type IN ({TypeList});",
            null, cancellationToken).ConfigureAwait(false);
        // COUNT comes back as a 64-bit value and is narrowed to int.
        return (int)(result.First?.GetInt64("cnt") ?? 0);
    }

    /// <summary>One pass over the outbox; returns how many items Stratus took.</summary>
    public async Task<int> RunAsync(CancellationToken cancellationToken = default)
    {
        // Without a connection there is no pass, and the status is not updated.
        if (!_client.Options.IsConfigured) return 0;
        // The semaphore is static, so passes from every uploader in the process take turns.
        await OnePassAtATime.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var total = 0;
            var online = true;
            foreach (var type in EntityTypes)
            {
                var (taken, answered) = await UploadAsync(type, cancellationToken).ConfigureAwait(false);
                total += taken;
                // Without an answer the rest would fail the same way; it all waits for the next pass.
                if (!answered) { online = false; break; }
            }
            // The pending count is read after the pass. When offline, the reason is the error of
            // the call that failed.
            _status?.Update(online, await PendingCountAsync(cancellationToken).ConfigureAwait(false), online ? string.Empty : _client.LastError);
            return total;
        }
        finally
        {
            OnePassAtATime.Release();
        }
    }

    /// <summary>
    /// Built only from EntityTypes, for example "'Customer', 'Document', …", so no input reaches
    /// the SQL text.
    /// </summary>
    private static string TypeList => "'" + string.Join("', '", EntityTypes) + "'";

    /// <summary>
    /// Local time, and one source for both the due-time filter and the stamps written.
    /// </summary>
    private DateTime Now => DateTime.Now;

    private async Task<(int Taken, bool Answered)> UploadAsync(string type, CancellationToken cancellationToken)
    {
        // At most BatchSize rows per kind and pass. Rows still waiting for their next attempt are
        // left out, and the rest go by priority, then oldest first.
        var rows = (await _bridge.QueryAsync(
            "SELECT id, entity_id, payload_json, attempts, created_at FROM outbox\n" +
            " WHERE sent_at IS NULL AND status <> 'Rejected' AND entity_type = @type\n" +
            "   AND (next_attempt_at IS NULL OR next_attempt_at <= @now)\n" +
            " ORDER BY priority, created_at LIMIT @limit;",
            new Dictionary<string, object?> { ["type"] = type, ["limit"] = BatchSize, ["now"] = Now },
            cancellationToken).ConfigureAwait(false)).Rows;
        // A kind with nothing due counts as answered so the pass moves on to the next kind.
        if (rows.Count == 0) return (0, true);

        var items = new List<Dictionary<string, object?>>();
        var sending = new List<DbRow>();
        foreach (var row in rows)
        {
            var entityId = row.GetString("entity_id") ?? string.Empty;
            // A row held back gets an attempt counted and waits with the growing delay. It is not
            // sent in this call.
            var (item, holdBack) = await ItemAsync(type, row, cancellationToken).ConfigureAwait(false);
            if (holdBack is not null)
            {
                await MarkAttemptAsync(row, holdBack, cancellationToken).ConfigureAwait(false);
                continue;
            }
            // Its object is gone, so the row is closed with sent_at set and drops out of every
            // later query.
            if (item is null)
            {
                await SetAsync(row, "status = 'Skipped', sent_at = @now, last_error = @why", "Не постои повеќе", cancellationToken).ConfigureAwait(false);
                continue;
            }
            // Stratus answers each item by this clientId, and the results are matched back by
            // entity_id below.
            item["clientId"] = entityId;
            items.Add(item);
            sending.Add(row);
            // A plan whose pictures did not go stops the whole pass with nothing of this kind
            // sent, so a plan never reaches Stratus ahead of its pictures.
            if (type == "FloorPlan" && !await UploadFloorImagesAsync(row.GetString("payload_json"), cancellationToken).ConfigureAwait(false))
                return (0, false);
        }
        // Every row was held back or gone; Stratus was not needed, so this still counts as
        // answered.
        if (items.Count == 0) return (0, true);

        var answer = await _client.UploadAsync(type, JsonSerializer.Serialize(items), cancellationToken).ConfigureAwait(false);
        // Unreachable: no attempt is counted for these rows, and the pass stops.
        if (answer is null) return (0, false);
        // The whole call was refused; each row waits its delay while the pass goes on with the
        // next kind.
        if (!answer.Success)
        {
            foreach (var row in sending) await MarkAttemptAsync(row, _client.LastError, cancellationToken).ConfigureAwait(false);
            return (0, true);
        }

        var taken = 0;
        foreach (var row in sending)
        {
            var entityId = row.GetString("entity_id") ?? string.Empty;
            var result = answer.Results.FirstOrDefault(r => r.ClientId == entityId);
            // An item Stratus left out of its answer is tried again after the usual delay.
            if (result is null)
            {
                await MarkAttemptAsync(row, "Stratus не го спомена", cancellationToken).ConfigureAwait(false);
            }
            else if (result.IsAccepted)
            {
                await SetAsync(row, "status = 'Sent', sent_at = @now, last_error = NULL", null, cancellationToken).ConfigureAwait(false);
                // Bills of this customer name it by Stratus's id from now on.
                if (type == "Customer" && result.Id > 0)
                    await _bridge.ExecuteAsync("UPDATE customer SET remote_id = @remote WHERE id = @id AND remote_id IS NULL;",
                        new Dictionary<string, object?> { ["remote"] = result.Id, ["id"] = entityId }, cancellationToken).ConfigureAwait(false);
                taken++;
            }
            else
            {
                _log?.LogWarning("Stratus rejected {Type} {Id}: {Message}", type, entityId, result.Message);
                // Rejected rows stay unsent but are excluded from every query, so they never go
                // again.
                await SetAsync(row, "status = 'Rejected', attempts = attempts + 1, last_error = @why",
                    string.IsNullOrWhiteSpace(result.Message) ? "Stratus го одби" : result.Message, cancellationToken).ConfigureAwait(false);
            }
        }
        return (taken, true);
    }

    /// <summary>What goes up for one outbox row: null when its object is gone, a reason when it has to wait.</summary>
    private async Task<(Dictionary<string, object?>? Item, string? HoldBack)> ItemAsync(string type, DbRow row, CancellationToken cancellationToken)
    {
        var entityId = row.GetString("entity_id") ?? string.Empty;
        switch (type)
        {
            case "Document":
                return await DocumentAsync(entityId, cancellationToken).ConfigureAwait(false);
            case "CashCount":
                return (await CashCountPayload.BuildAsync(_bridge, entityId, cancellationToken).ConfigureAwait(false), null);
            case "FloorPlan":
                // The version is taken from entity_id; an id that is not a number gives 0.
                return (new Dictionary<string, object?>
                {
                    ["version"] = int.TryParse(entityId, out var version) ? version : 0,
                    ["savedAt"] = CashCountPayload.Stamp(row.GetDateTime("created_at")),
                    ["payload"] = row.GetString("payload_json") ?? string.Empty,
                }, null);
            default:
                // Customers, day summaries, QR codes and handled calls carry all they need in the row.
                return (JsonSerializer.Deserialize<Dictionary<string, object?>>(row.GetString("payload_json") is { Length: > 0 } json ? json : "{}"), null);
        }
    }

    /// <summary>A closed bill with its lines, payments and the audited facts about who did what.</summary>
    private async Task<(Dictionary<string, object?>?, string?)> DocumentAsync(string id, CancellationToken cancellationToken)
    {
        var parameters = new Dictionary<string, object?> { ["id"] = id };
        var head = (await _bridge.QueryAsync(
            "SELECT d.kind, d.number, d.business_date, d.opened_at, d.closed_at, d.table_name, d.guests, d.fiscal_mode,\n" +
            "       d.total_minor, d.original_document_id, d.note, d.owner_user_id, d.closed_by_user_id, d.customer_id,\n" +
            "       (SELECT c.remote_id FROM customer c WHERE c.id = d.customer_id) AS customer_remote_id\n" +
            "  FROM document d WHERE d.id = @id AND d.status = 'Closed';",
            parameters, cancellationToken).ConfigureAwait(false)).First;
        // A bill that is missing or not closed gives null, and its row is closed as Skipped.
        if (head is null) return (null, null);
        // A bill whose customer has no Stratus id yet waits. Customers go first in each pass, so
        // it can go once its customer is accepted.
        if (head.GetString("customer_id") is { Length: > 0 } && head.GetInt64("customer_remote_id") is null)
            return (null, "Купувачот уште не е во Stratus");

        var details = await BillDetailsPayload.ReadAsync(_bridge, id, head.GetString("original_document_id"), cancellationToken).ConfigureAwait(false);
        // Cancelled lines are left out. A product that did not come from Stratus is sent with
        // remote id 0.
        var lines = await _bridge.QueryAsync(
            "SELECT l.id, IFNULL(p.remote_id, 0) AS product_remote_id, l.code, l.name, l.uom, l.quantity, l.unit_price_minor,\n" +
            "       l.vat_group, l.vat_rate, l.discount_percent, l.discount_amount, l.total_minor, l.round_no, l.added_by_user_id\n" +
            "  FROM document_line l LEFT JOIN md_product p ON p.id = l.product_id\n" +
            " WHERE l.document_id = @id AND l.status <> 'Cancelled' ORDER BY l.line_no;",
            parameters, cancellationToken).ConfigureAwait(false);
        var payments = await _bridge.QueryAsync(
            "SELECT type, amount_minor, tendered_minor, change_minor FROM document_payment WHERE document_id = @id ORDER BY created_at;",
            parameters, cancellationToken).ConfigureAwait(false);
        var owner = details.Person(head.GetInt64("owner_user_id"));
        var closedBy = details.Person(head.GetInt64("closed_by_user_id"));
        return (new Dictionary<string, object?>
        {
            ["kind"] = head.GetString("kind"),
            ["number"] = head.GetInt64("number") ?? 0,
            ["businessDate"] = head.GetString("business_date"),
            ["openedAt"] = CashCountPayload.Stamp(head.GetDateTime("opened_at")),
            ["closedAt"] = CashCountPayload.Stamp(head.GetDateTime("closed_at")),
            ["table"] = head.GetString("table_name") ?? string.Empty,
            ["guests"] = head.GetInt64("guests") ?? 0,
            ["fiscalMode"] = head.GetString("fiscal_mode"),
            ["total"] = Money(head.GetInt64("total_minor") ?? 0),
            ["originalDocumentId"] = head.GetString("original_document_id"),
            ["note"] = head.GetString("note") ?? string.Empty,
            ["customerRemoteId"] = head.GetInt64("customer_remote_id") ?? 0,
            ["ownerRemoteId"] = owner.RemoteId, ["ownerName"] = owner.Name,
            ["closedByRemoteId"] = closedBy.RemoteId, ["closedByName"] = closedBy.Name,
            ["billDiscountPercent"] = details.BillDiscountPercent,
            ["billDiscountByRemoteId"] = details.BillDiscountBy.RemoteId,
            ["billDiscountApprovedByRemoteId"] = details.BillDiscountApprovedBy.RemoteId,
            ["voidApprovedByRemoteId"] = details.VoidApprovedBy.RemoteId,
            ["lines"] = lines.Rows.Select(l =>
            {
                var lineId = l.GetString("id") ?? string.Empty;
                var addedBy = details.Person(l.GetInt64("added_by_user_id"));
                var discount = details.LineDiscounts.GetValueOrDefault(lineId);
                var round = l.GetInt32("round_no") ?? 0;
                // Quantity is stored in thousandths, so 1500 becomes "1.500". Rates and discounts
                // are in hundredths through Money, so 1800 becomes "18.00".
                return new Dictionary<string, object?>
                {
                    ["lineId"] = lineId, ["productRemoteId"] = l.GetInt64("product_remote_id") ?? 0,
                    ["code"] = l.GetString("code") ?? string.Empty, ["name"] = l.GetString("name") ?? string.Empty,
                    ["uom"] = l.GetString("uom") ?? string.Empty,
                    ["qty"] = ((l.GetInt64("quantity") ?? 0) / 1000m).ToString("0.000", CultureInfo.InvariantCulture),
                    ["unit"] = Money(l.GetInt64("unit_price_minor") ?? 0), ["total"] = Money(l.GetInt64("total_minor") ?? 0),
                    ["vatGroup"] = l.GetString("vat_group") ?? "A", ["vatRate"] = Money(l.GetInt64("vat_rate") ?? 0),
                    ["discountPercent"] = Money(l.GetInt64("discount_percent") ?? 0), ["discountAmount"] = Money(l.GetInt64("discount_amount") ?? 0),
                    ["discountByRemoteId"] = discount.By.RemoteId, ["discountApprovedByRemoteId"] = discount.ApprovedBy.RemoteId,
                    ["roundNo"] = round, ["confirmedAt"] = details.RoundConfirmedAt.GetValueOrDefault(round, string.Empty),
                    ["addedByRemoteId"] = addedBy.RemoteId, ["addedByName"] = addedBy.Name,
                };
            }).ToList(),
            ["payments"] = payments.Rows.Select(p => new Dictionary<string, object?>
            {
                ["type"] = p.GetString("type"), ["amount"] = Money(p.GetInt64("amount_minor") ?? 0),
                ["tendered"] = Money(p.GetInt64("tendered_minor") ?? 0), ["change"] = Money(p.GetInt64("change_minor") ?? 0),
            }).ToList(),
            ["rounds"] = details.Rounds,
            ["cancelledLines"] = details.CancelledLines,
        }, null);
    }

    /// <summary>The floor plan's pictures go first, so a plan is never on Stratus without them.</summary>
    private async Task<bool> UploadFloorImagesAsync(string? json, CancellationToken cancellationToken)
    {
        // With no folder or no payload the plan goes alone, and that counts as done.
        if (string.IsNullOrEmpty(_floorFolder) || string.IsNullOrEmpty(json)) return true;
        FloorBackup? plan;
        // An unreadable plan does not hold the plan back; it just goes without pictures.
        try { plan = JsonSerializer.Deserialize<FloorBackup>(json, FloorBackup.Json); }
        catch (JsonException) { return true; }
        var pictures = new List<Dictionary<string, object?>>();
        foreach (var name in plan?.ImageNames ?? [])
        {
            // GetFileName drops any directory part of the name, so only files directly in the
            // floor folder are read.
            var path = Path.Combine(_floorFolder, Path.GetFileName(name));
            if (File.Exists(path))
                pictures.Add(new() { ["clientId"] = name, ["name"] = name, ["content"] = Convert.ToBase64String(await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false)) });
        }
        // With no picture found no call is made, and the plan may go.
        return pictures.Count == 0
            || await _client.UploadAsync("FloorImage", JsonSerializer.Serialize(pictures), cancellationToken).ConfigureAwait(false) is { Success: true };
    }

    /// <summary>Counts an attempt and waits longer each time (5 s × attempts², at most half an hour).</summary>
    private Task MarkAttemptAsync(DbRow row, string error, CancellationToken cancellationToken)
    {
        // The new attempt count sets the wait. The 1st try waits 5 s, the 3rd 45 s, the 18th 1620
        // s, and from the 19th on (5×19² = 1805) it is capped at 1800 s.
        var attempts = (row.GetInt64("attempts") ?? 0) + 1;
        return _bridge.ExecuteAsync(
            "UPDATE outbox SET attempts = attempts + 1, last_error = @why, next_attempt_at = @next WHERE id = @id;",
            new Dictionary<string, object?>
            {
                ["why"] = error, ["id"] = row.GetGuid("id"),
                ["next"] = Now.AddSeconds(Math.Min(LongestWaitSeconds, 5 * attempts * attempts)),
            }, cancellationToken);
    }

    private Task SetAsync(DbRow row, string set, string? why, CancellationToken cancellationToken) =>
        _bridge.ExecuteAsync($"UPDATE outbox SET {set} WHERE id = @id;",
            new Dictionary<string, object?> { ["now"] = Now, ["why"] = why, ["id"] = row.GetGuid("id") }, cancellationToken);

    /// <summary>Minor units in hundredths: 1250 becomes "12.50".</summary>
    private static string Money(long minor) => (minor / 100m).ToString("0.00", CultureInfo.InvariantCulture);
}
