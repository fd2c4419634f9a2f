/*
 * Stores bills (documents) with their lines, payments and confirmed rounds in SQLite, working only
 * through the IDbBridge. Reads run separate queries and rebuild a Document through
 * Document.Rehydrate or small info records. Writes build a list of DbCommand objects and hand it
 * to ExecuteBatchAsync in one call. Most writes also raise the document version and add a
 * change_log row, and several use MustAffect: 1 so that a status guard matching no row fails the
 * whole batch. Order inside a batch matters: line numbers come from MAX(line_no) as each insert
 * runs, payment deletes test the status before it changes, and closing reads back the number
 * assigned earlier in the same batch.
 */
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;
using System.Text.Json;

namespace ZalmeVex.Data.Stores;

/// <summary>Documents, their lines, payments and rounds, stored in SQLite through the database bridge.<br/>
///     Every change to a document goes out as one batch together with its change_log entry.</summary>
public sealed class SqliteDocumentStore : IDocumentStore
{
    /// <summary>
    /// The only path to the database: QueryAsync for reads and ExecuteBatchAsync for every write.
    /// </summary>
    private readonly IDbBridge _bridge;
    /// <summary>
    /// Supplies fresh ids for round, payment and outbox rows; line and document ids come from the
    /// objects passed in.
    /// </summary>
    private readonly IIdGenerator _ids;
    /// <summary>
    /// Fallback value written to the vertical column of new headers when no delegate is given.
    /// </summary>
    private readonly string _vertical;
    /// <summary>
    /// When set, asked again on each header insert, so its current answer wins over _vertical.
    /// </summary>
    private readonly Func<string>? _currentVertical;
    /// <summary>
    /// Optional; when null, Now falls back to the local system time.
    /// </summary>
    private readonly IClock? _clock;

    /// <summary>
    /// Only the bridge and the id generator are needed; vertical defaults to "Restaurant", and
    /// clock and delegate may be left out.
    /// </summary>
    public SqliteDocumentStore(IDbBridge bridge, IIdGenerator ids, string vertical = "Restaurant", IClock? clock = null, Func<string>? currentVertical = null)
    {
        _bridge = bridge;
        _ids = ids;
        _vertical = vertical;
        _clock = clock;
        _currentVertical = currentVertical;
    }

    /// <summary>
    /// Read on every InsertHeader call, so a delegate whose answer changes affects later inserts; a
    /// null from the delegate also falls back to _vertical.
    /// </summary>
    private string Vertical => _currentVertical?.Invoke() ?? _vertical;
    /// <summary>
    /// Used for change_log and cancel times only where the caller passes no time: RemoveLineAsync,
    /// DeleteEmptyAsync and DeleteOpenAsync.
    /// </summary>
    private DateTime Now => _clock?.Now ?? DateTime.Now;

    /// <summary>
    /// Three separate queries: header, lines, payments; null when the header row does not exist.
    /// </summary>
    public async Task<Document?> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // First is null when no row matches, which is the not-found case.
        var header = (await _bridge.QueryAsync(
            "SELECT * FROM document WHERE id = @id;", new Dictionary<string, object?> { ["id"] = id }, cancellationToken)
            .ConfigureAwait(false)).First;
        // Returns before the line and payment queries, so a missing bill costs one query.
        if (header is null) return null;
        // Lines come back by line_no, with added_at breaking ties, so the rebuilt bill keeps
        // insert order.
        var lines = (await _bridge.QueryAsync(
            "SELECT * FROM document_line WHERE document_id = @id ORDER BY line_no, added_at;",
            new Dictionary<string, object?> { ["id"] = id }, cancellationToken).ConfigureAwait(false)).Rows;
        // Payments are ordered by created_at; ReplacePayments gives all rows of one save the same
        // time.
        var payments = (await _bridge.QueryAsync(
            "SELECT * FROM document_payment WHERE document_id = @id ORDER BY created_at;",
            new Dictionary<string, object?> { ["id"] = id }, cancellationToken).ConfigureAwait(false)).Rows;
        // Status, number, fiscal mode, closed time, lines and payments go to Rehydrate apart from
        // the initializer. Missing header columns fall back to defaults, for example Version 1,
        // Guests 0 and OpenedAt DateTime.MinValue. A null kind, business date or status hits the
        // null-forgiving operator, and a value that is not an enum member name makes Enum.Parse
        // throw. A null fiscal_mode stays null.
        return Document.Rehydrate(
            new Document
            {
                Id = header.GetGuid("id") ?? id,
                Kind = Enum.Parse<DocumentKind>(header.GetString("kind")!),
                BusinessDate = DateOnly.Parse(header.GetString("business_date")!),
                TerminalId = header.GetGuid("terminal_id") ?? Guid.Empty,
                OwnerUserId = header.GetInt64("owner_user_id") ?? 0,
                TableId = header.GetGuid("table_id"),
                TableName = header.GetString("table_name") ?? string.Empty,
                CustomerId = header.GetGuid("customer_id"),
                OriginalDocumentId = header.GetGuid("original_document_id"),
                SplitFromDocumentId = header.GetGuid("split_from_document_id"),
                OpenedAt = header.GetDateTime("opened_at") ?? DateTime.MinValue,
                Version = header.GetInt64("version") ?? 1,
                Guests = header.GetInt32("guests") ?? 0,
                PreBillPrintedAt = header.GetDateTime("pre_bill_printed_at"),
                PreBillCopies = header.GetInt32("pre_bill_copies") ?? 0
            },
            Enum.Parse<DocumentStatus>(header.GetString("status")!),
            header.GetInt32("number"),
            header.GetString("fiscal_mode") is { } mode ? Enum.Parse<FiscalMode>(mode) : null,
            header.GetDateTime("closed_at"),
            lines.Select(MapLine),
            payments.Select(MapPayment));
    }

    /// <summary>
    /// Turns one document_line row into a DocumentLine, replacing missing values with defaults.
    /// Quantity is read as the stored thousandths, so 1.5 units stored as 1500 become
    /// Quantity(1500), and VatRate and DiscountPercent as hundredths, so 1800 stands for 18
    /// percent. A missing discount kind becomes None and a missing status becomes Active. The VAT
    /// group text is parsed by SqliteMasterDataStore.ParseGroup.
    /// </summary>
    private static DocumentLine MapLine(DbRow row) => new()
    {
        Id = row.GetGuid("id") ?? Guid.Empty,
        ProductId = row.GetInt64("product_id") ?? 0,
        Code = row.GetString("code") ?? string.Empty,
        Name = row.GetString("name") ?? string.Empty,
        Uom = row.GetString("uom") ?? string.Empty,
        UnitPrice = new Money(row.GetInt64("unit_price_minor") ?? 0),
        VatGroup = SqliteMasterDataStore.ParseGroup(row.GetString("vat_group")),
        VatRate = new Percent(row.GetInt32("vat_rate") ?? 0),
        MadeInMk = row.GetBoolean("made_in_mk"),
        Quantity = new Quantity(row.GetInt64("quantity") ?? 0),
        DiscountKind = Enum.Parse<DiscountKind>(row.GetString("discount_kind") ?? nameof(DiscountKind.None)),
        DiscountPercent = new Percent(row.GetInt32("discount_percent") ?? 0),
        DiscountAmount = new Money(row.GetInt64("discount_amount") ?? 0),
        Round = row.GetInt32("round_no") ?? 0,
        Status = Enum.Parse<LineStatus>(row.GetString("status") ?? nameof(LineStatus.Active)),
        MovedFromLineId = row.GetGuid("moved_from_line_id"),
        MergedFromDocumentId = row.GetGuid("merged_from_document_id"),
        MergedFromTable = row.GetString("merged_from_table") ?? string.Empty,
        GuestNo = row.GetInt32("guest_no"),
        PriceRule = row.GetString("price_rule"),
        Comment = row.GetString("comment"),
        // A row without the column has no parent line: it is a normal line.
        ParentLineId = row.Has("parent_line_id") ? row.GetGuid("parent_line_id") : null,
        AddedByUserId = row.GetInt64("added_by_user_id") ?? 0,
        AddedAt = row.GetDateTime("added_at") ?? DateTime.MinValue
    };

    /// <summary>
    /// Payment ids and created_at are not carried back; the amounts are minor units, and a null
    /// type makes Enum.Parse throw.
    /// </summary>
    private static Payment MapPayment(DbRow row) => new(
        Enum.Parse<PaymentType>(row.GetString("type")!),
        new Money(row.GetInt64("amount_minor") ?? 0),
        new Money(row.GetInt64("tendered_minor") ?? 0),
        new Money(row.GetInt64("change_minor") ?? 0));

    /// <summary>
    /// Builds a new dictionary on each call, so callers such as ReduceLineAsync can add keys
    /// without touching another command's parameters. InsertLine, UpdateLine and the partial
    /// updates in ReduceLineAsync and MoveLinesAsync all use it, each statement naming only the
    /// parameters it uses. Quantities are sent as thousandths, rates and percents as hundredths,
    /// money as minor units and the VAT group as its ToString text. A null MergedFromTable is
    /// stored as an empty string.
    /// </summary>
    private static Dictionary<string, object?> LineParameters(Guid documentId, DocumentLine line) => new()
    {
        ["id"] = line.Id,
        ["documentId"] = documentId,
        ["round"] = line.Round,
        ["productId"] = line.ProductId,
        ["code"] = line.Code,
        ["name"] = line.Name,
        ["uom"] = line.Uom,
        ["quantity"] = line.Quantity.Thousandths,
        ["unitPrice"] = line.UnitPrice.Minor,
        ["vatGroup"] = line.VatGroup.ToString(),
        ["vatRate"] = line.VatRate.Hundredths,
        ["madeInMk"] = line.MadeInMk,
        ["discountKind"] = line.DiscountKind,
        ["discountPercent"] = line.DiscountPercent.Hundredths,
        ["discountAmount"] = line.DiscountAmount.Minor,
        ["total"] = line.Total.Minor,
        ["status"] = line.Status,
        ["movedFrom"] = line.MovedFromLineId,
        ["mergedFrom"] = line.MergedFromDocumentId,
        ["mergedTable"] = line.MergedFromTable ?? string.Empty,
        ["guestNo"] = line.GuestNo,
        ["priceRule"] = line.PriceRule,
        ["comment"] = line.Comment,
        ["parentLine"] = line.ParentLineId,
        ["userId"] = line.AddedByUserId,
        ["terminalId"] = string.Empty,   // the line keeps the device that added it, but the store does not know it from the snapshot
        ["addedAt"] = line.AddedAt
    };

    /// <summary>
    /// Unguarded version raise: no status test and no MustAffect, so a missing document simply
    /// changes nothing.
    /// </summary>
    private static DbCommand BumpVersion(Guid documentId) => new(
        "UPDATE document SET version = version + 1 WHERE id = @documentId;",
        new Dictionary<string, object?> { ["documentId"] = documentId });

    /// <summary>Raises the document version only while the document is open. Exactly one row has to change;<br/>
    ///     otherwise the batch fails as a concurrency conflict.</summary>
    private static DbCommand BumpOpenVersion(Guid documentId) => new(
        "UPDATE document SET version = version + 1 WHERE id = @documentId AND status = 'Open';",
        new Dictionary<string, object?> { ["documentId"] = documentId },
        MustAffect: 1);

    /// <summary>
    /// Every call in this class passes "document" as the entity, so entity_id is always a document
    /// id.
    /// </summary>
    private DbCommand ChangeLog(string entity, Guid entityId, DateTime at) => new(
        "INSERT INTO change_log (entity, entity_id, changed_at) VALUES (@entity, @entityId, @at);",
        new Dictionary<string, object?> { ["entity"] = entity, ["entityId"] = entityId, ["at"] = at });

    /// <summary>
    /// Writes a new header with version 1; number, fiscal mode, closed time and totals stay unset
    /// until CloseAsync. Guests are clamped, so -2 is stored as 0. The vertical is read here
    /// through Vertical, not taken from the document.
    /// </summary>
    private DbCommand InsertHeader(Document document) => new(
        @"INSERT INTO document (id, kind, status, vertical, business_date, terminal_id, table_id, table_name,
                      owner_user_id, customer_id, original_document_id, split_from_document_id,
                      opened_at, guests, version)
VALUES (@id, @kind, @status, @vertical, @businessDate, @terminalId, @tableId, @tableName,
        @ownerUserId, @customerId, @originalId, @splitFromId, @openedAt, @guests, 1);",
        new Dictionary<string, object?>
        {
            ["id"] = document.Id,
            ["kind"] = document.Kind,
            ["status"] = document.Status,
            ["vertical"] = Vertical,
            ["businessDate"] = document.BusinessDate,
            ["terminalId"] = document.TerminalId,
            ["tableId"] = document.TableId,
            ["tableName"] = document.TableName,
            ["ownerUserId"] = document.OwnerUserId,
            ["customerId"] = document.CustomerId,
            ["originalId"] = document.OriginalDocumentId,
            ["splitFromId"] = document.SplitFromDocumentId,
            ["openedAt"] = document.OpenedAt,
            ["guests"] = Math.Max(0, document.Guests)
        });

    /// <summary>
    /// line_no is computed inside the statement as MAX+1 for the document, so the first line gets
    /// 1. Each insert in a batch sees the earlier ones: with 4 as the current maximum, three
    /// inserts get 5, 6 and 7 in list order.
    /// </summary>
    private static DbCommand InsertLine(Guid documentId, DocumentLine line) => new(
        @"INSERT INTO document_line (id, document_id, line_no, round_no, product_id, code, name, uom,
                           quantity, unit_price_minor, vat_group, vat_rate, made_in_mk,
                           discount_kind, discount_percent, discount_amount, total_minor,
                           status, moved_from_line_id, merged_from_document_id, merged_from_table,
                           guest_no, price_rule, comment, parent_line_id, added_by_user_id, added_terminal_id, added_at)
VALUES (@id, @documentId,
        (SELECT IFNULL(MAX(line_no), 0) + 1 FROM document_line WHERE document_id = @documentId),
        @round, @productId, @code, @name, @uom, @quantity, @unitPrice, @vatGroup, @vatRate, @madeInMk,
        @discountKind, @discountPercent, @discountAmount, @total, @status, @movedFrom,
        @mergedFrom, @mergedTable, @guestNo, @priceRule, @comment, @parentLine, @userId, @terminalId, @addedAt);",
        LineParameters(documentId, line));

    /// <summary>
    /// Changes only the quantity, discount, total, status, round, guest, price rule and comment of
    /// an existing line, plus its own version. Product, code, name, price and VAT stay as inserted.
    /// With no MustAffect, an unknown line id changes no row and does not fail the batch.
    /// </summary>
    private static DbCommand UpdateLine(Guid documentId, DocumentLine line) => new(
        @"UPDATE document_line
   SET quantity = @quantity,
       discount_kind = @discountKind,
       discount_percent = @discountPercent,
       discount_amount = @discountAmount,
       total_minor = @total,
       status = @status,
       round_no = @round,
       guest_no = @guestNo,
       price_rule = @priceRule,
       comment = @comment,
       version = version + 1
 WHERE id = @id AND document_id = @documentId;",
        LineParameters(documentId, line));

    // ================================================================ Create

    public Task InsertAsync(Document document, CancellationToken cancellationToken = default)
    {
        // Header first, then the lines in list order, which fixes their line_no order; the version
        // starts at 1 in the header, so there is no bump.
        var commands = new List<DbCommand> { InsertHeader(document) };
        // An empty Lines list leaves only the header and the change_log row.
        commands.AddRange(document.Lines.Select(line => InsertLine(document.Id, line)));
        // The change_log time is the bill's OpenedAt, not the current time.
        commands.Add(ChangeLog("document", document.Id, document.OpenedAt));
        // The whole insert succeeds or fails as one batch.
        return _bridge.ExecuteBatchAsync(commands, cancellationToken);
    }

    // ================================================================ Lines

    /// <summary>Adds one line; its number is taken as MAX+1 inside the statement.</summary>
    public Task AddLineAsync(Guid documentId, DocumentLine line, CancellationToken cancellationToken = default)
        => _bridge.ExecuteBatchAsync(
            [InsertLine(documentId, line), BumpOpenVersion(documentId), ChangeLog("document", documentId, line.AddedAt)],
            cancellationToken);

    /// <summary>
    /// BumpOpenVersion fails the batch when the bill is not open, so the line update is dropped
    /// with it. The change_log time is the line's AddedAt.
    /// </summary>
    public Task UpdateLineAsync(Guid documentId, DocumentLine line, CancellationToken cancellationToken = default)
        => _bridge.ExecuteBatchAsync(
            [UpdateLine(documentId, line), BumpOpenVersion(documentId), ChangeLog("document", documentId, line.AddedAt)],
            cancellationToken);

    /// <summary>Several lines of one bill in one batch, together with the version and the change_log.</summary>
    public Task UpdateLinesAsync(Guid documentId, IReadOnlyList<DocumentLine> lines, DateTime at, CancellationToken cancellationToken = default)
    {
        // Only the list is checked; each line's own fields go to UpdateLine as they are.
        ArgumentNullException.ThrowIfNull(lines);
        // An empty list sends nothing: no version raise and no change_log row.
        if (lines.Count == 0) return Task.CompletedTask;
        // Materialized so the version and change_log commands can be appended after the line
        // updates.
        var commands = lines.Select(line => UpdateLine(documentId, line)).ToList();
        // The document version rises once for the whole batch.
        commands.Add(BumpOpenVersion(documentId));
        // The caller-supplied time is used once for the whole set of lines.
        commands.Add(ChangeLog("document", documentId, at));
        return _bridge.ExecuteBatchAsync(commands, cancellationToken);
    }

    /// <summary>Cancels one active line: the whole quantity is struck off, with reason and approver.</summary>
    public Task CancelLineAsync(Guid documentId, Guid lineId, long approverUserId, DateTime at, string? reason = null, CancellationToken cancellationToken = default)
        => _bridge.ExecuteBatchAsync(
            [
                new DbCommand(
                @"UPDATE document_line
   SET status = 'Cancelled',
       cancelled_qty = quantity,
       cancel_reason = @reason,
       cancelled_by_user_id = @approver,
       cancelled_at = @at,
       version = version + 1
 WHERE id = @id AND document_id = @documentId AND status = 'Active';",
                new Dictionary<string, object?>
                {
                    ["reason"] = reason, ["approver"] = approverUserId, ["at"] = at,
                    ["id"] = lineId, ["documentId"] = documentId
                }),
                BumpOpenVersion(documentId), ChangeLog("document", documentId, at)
            ],
            cancellationToken);

    /// <summary>Partial cancellation of a line: the active line keeps the remainder, the struck-off part is written<br/>
    ///     as a separate line with the cancellation columns.</summary>
    public Task ReduceLineAsync(Guid documentId, DocumentLine remaining, DocumentLine struckOff, long approverUserId, DateTime at, string? reason = null, CancellationToken cancellationToken = default)
    {
        // Only struckOff is checked; a null remaining would fail later inside LineParameters.
        ArgumentNullException.ThrowIfNull(struckOff);
        // A separate dictionary from the one built for remaining, so the cancellation keys below
        // reach only the insert.
        var maskedParameters = LineParameters(documentId, struckOff);
        // The whole struck-off quantity is recorded as cancelled: reducing 3 to 2 gives remaining
        // 2000 and an inserted line of 1000 with cancelled_qty 1000.
        maskedParameters["cancelledQty"] = struckOff.Quantity.Thousandths;
        maskedParameters["approver"] = approverUserId;
        maskedParameters["cancelledAt"] = at;
        maskedParameters["reason"] = reason;
        // The remaining line is changed only while it is Active, with no MustAffect. The
        // struck-off line then takes the next line_no. BumpOpenVersion ties the whole step to an
        // open bill.
        return _bridge.ExecuteBatchAsync(
            [
                new DbCommand(
                @"UPDATE document_line
   SET quantity = @quantity,
       discount_amount = @discountAmount,
       total_minor = @total,
       version = version + 1
 WHERE id = @id AND document_id = @documentId AND status = 'Active';",
                LineParameters(documentId, remaining)),
                new DbCommand(
                @"INSERT INTO document_line (id, document_id, line_no, round_no, product_id, code, name, uom,
                           quantity, unit_price_minor, vat_group, vat_rate, made_in_mk,
                           discount_kind, discount_percent, discount_amount, total_minor,
                           status, moved_from_line_id, guest_no, price_rule, comment, added_by_user_id, added_terminal_id,
                           added_at, cancelled_qty, cancelled_by_user_id, cancelled_at,
                           cancel_reason)
VALUES (@id, @documentId,
        (SELECT IFNULL(MAX(line_no), 0) + 1 FROM document_line WHERE document_id = @documentId),
        @round, @productId, @code, @name, @uom, @quantity, @unitPrice, @vatGroup, @vatRate,
        @madeInMk, @discountKind, @discountPercent, @discountAmount, @total, @status,
        @movedFrom, @guestNo, @priceRule, @comment, @userId, @terminalId, @addedAt, @cancelledQty, @approver, @cancelledAt,
        @reason);",
                maskedParameters),
                BumpOpenVersion(documentId), ChangeLog("document", documentId, at)
            ],
            cancellationToken);
    }

    /// <summary>
    /// If the line was already sent or does not exist, no row is deleted, yet the version is still
    /// raised and the change is logged. The open-bill guard on the version still applies.
    /// </summary>
    public Task RemoveLineAsync(Guid documentId, Guid lineId, CancellationToken cancellationToken = default)
        => _bridge.ExecuteBatchAsync(
            [
                // Only a line that has not been sent yet (round_no = 0) can be removed.
                new DbCommand("DELETE FROM document_line WHERE id = @id AND document_id = @documentId AND round_no = 0;",
                    new Dictionary<string, object?> { ["id"] = lineId, ["documentId"] = documentId }),
                BumpOpenVersion(documentId), ChangeLog("document", documentId, Now)
            ],
            cancellationToken);

    /// <summary>Changed, added and removed current lines in one batch.</summary>
    public Task SaveCurrentLinesAsync(
        Guid documentId,
        IReadOnlyList<DocumentLine> changed,
        IReadOnlyList<DocumentLine> added,
        IReadOnlyList<Guid> removed,
        DateTime at,
        CancellationToken cancellationToken = default)
    {
        // All three lists must be non-null, but any of them may be empty.
        ArgumentNullException.ThrowIfNull(changed);
        ArgumentNullException.ThrowIfNull(added);
        ArgumentNullException.ThrowIfNull(removed);
        // Order in the batch: updates, then inserts, then deletes; inserts get consecutive line
        // numbers in the order of added.
        var commands = new List<DbCommand>();
        commands.AddRange(changed.Select(line => UpdateLine(documentId, line)));
        commands.AddRange(added.Select(line => InsertLine(documentId, line)));
        // Removal uses the same round_no = 0 guard as RemoveLineAsync, so sent lines in removed
        // stay.
        commands.AddRange(removed.Select(lineId => new DbCommand(
            "DELETE FROM document_line WHERE id = @id AND document_id = @documentId AND round_no = 0;",
            new Dictionary<string, object?> { ["id"] = lineId, ["documentId"] = documentId })));
        // Nothing changed means no batch at all, so no version raise or log row.
        if (commands.Count == 0) return Task.CompletedTask;
        // The document version rises once for the whole batch.
        commands.Add(BumpOpenVersion(documentId));
        // One change_log row at the caller's time covers all changes in the batch.
        commands.Add(ChangeLog("document", documentId, at));
        return _bridge.ExecuteBatchAsync(commands, cancellationToken);
    }

    /// <summary>Sends the unsent lines as a numbered round and records who confirmed it and where.</summary>
    public Task ConfirmRoundAsync(Guid documentId, int roundNumber, long userId, Guid terminalId, DateTime at, CancellationToken cancellationToken = default)
        => _bridge.ExecuteBatchAsync(
            [
                new DbCommand("UPDATE document_line SET round_no = @round, version = version + 1 WHERE document_id = @documentId AND round_no = 0;",
                    new Dictionary<string, object?> { ["round"] = roundNumber, ["documentId"] = documentId }),
                // A new round clears the pre-bill mark.
                new DbCommand("UPDATE document SET pre_bill_printed_at = NULL WHERE id = @documentId AND pre_bill_printed_at IS NOT NULL;",
                    new Dictionary<string, object?> { ["documentId"] = documentId }),
                new DbCommand(@"INSERT INTO document_round (id, document_id, round_no, confirmed_at, confirmed_by_user_id, confirmed_terminal_id)
VALUES (@id, @documentId, @round, @at, @userId, @terminalId);",
                    new Dictionary<string, object?>
                    {
                        ["id"] = _ids.NewId(), ["documentId"] = documentId, ["round"] = roundNumber,
                        ["at"] = at, ["userId"] = userId, ["terminalId"] = terminalId
                    }),
                BumpVersion(documentId),
                ChangeLog("document", documentId, at)
            ],
            cancellationToken);

    /// <summary>
    /// Deletes only a non-fixed table and only when no Open or Paying bill still points at it.
    /// Callers add it after the status change of their bill, so that bill no longer counts: closing
    /// the last bill on an ad hoc table removes the table, while a second open bill keeps it.
    /// </summary>
    private static DbCommand ReleaseAdHocTable(Guid tableId) => new(
        "DELETE FROM zalmevex_table WHERE id = @table AND is_fixed = 0 AND NOT EXISTS (SELECT 1 FROM document WHERE table_id = @table AND status IN ('Open', 'Paying'));",
        new Dictionary<string, object?> { ["table"] = tableId });

    /// <summary>
    /// Lazy sequence: the DELETE and the INSERTs, with new ids from _ids, are built when AddRange
    /// enumerates it. Every payment gets the same created_at. An empty Payments list yields only
    /// the DELETE, which clears any stored payments.
    /// </summary>
    private IEnumerable<DbCommand> ReplacePayments(Document document, DateTime at)
    {
        // All stored payments of the bill go first, so the bill ends up with exactly the payments
        // of the passed snapshot.
        yield return new DbCommand("DELETE FROM document_payment WHERE document_id = @documentId;",
            new Dictionary<string, object?> { ["documentId"] = document.Id });
        // One INSERT per payment, carrying amount, tendered and change in minor units.
        foreach (var payment in document.Payments)
        {
            yield return new DbCommand(
                @"INSERT INTO document_payment (id, document_id, type, amount_minor, tendered_minor, change_minor, created_at)
VALUES (@id, @documentId, @type, @amount, @tendered, @change, @createdAt);",
                new Dictionary<string, object?>
                {
                    ["id"] = _ids.NewId(), ["documentId"] = document.Id, ["type"] = payment.Type,
                    ["amount"] = payment.Amount.Minor, ["tendered"] = payment.Tendered.Minor,
                    ["change"] = payment.Change.Minor, ["createdAt"] = at
                });
        }
    }

    // ================================================================ Payment attempt

    public Task MarkPayingAsync(Document document, DateTime at, CancellationToken cancellationToken = default)
    {
        // The passed document supplies both the id and the payments to store.
        ArgumentNullException.ThrowIfNull(document);
        // Open and Paying are both allowed, so a second payment attempt rewrites the payments of
        // the first.
        var commands = new List<DbCommand>
        {
            // If the bill was closed elsewhere, no row changes and the whole batch fails instead of rewriting its payments.
            new DbCommand(@"UPDATE document SET status = 'Paying', version = version + 1
 WHERE id = @id AND status IN ('Open', 'Paying');",
                new Dictionary<string, object?> { ["id"] = document.Id },
                MustAffect: 1)
        };
        // The payments are replaced only after the status row has changed; if the guard fails, the
        // batch fails and the old payments stay.
        commands.AddRange(ReplacePayments(document, at));
        // The version was already raised in the status UPDATE, so no separate bump is added.
        commands.Add(ChangeLog("document", document.Id, at));
        return _bridge.ExecuteBatchAsync(commands, cancellationToken);
    }

    /// <summary>
    /// The payment DELETE must run before the status UPDATE. Its EXISTS test still needs to see
    /// 'Paying'. If the order were swapped, the status would already be 'Open' and the payments
    /// would stay. The status UPDATE has no MustAffect, so reopening a bill that is not
    /// Paying changes nothing and does not fail the batch.
    /// </summary>
    public Task ReopenAsync(Guid documentId, DateTime at, CancellationToken cancellationToken = default)
        => _bridge.ExecuteBatchAsync(
            [
                // Payments are removed only while the bill is still Paying.
                new DbCommand(
                    @"DELETE FROM document_payment
 WHERE document_id = @id
   AND EXISTS (SELECT 1 FROM document d WHERE d.id = @id AND d.status = 'Paying');",
                    new Dictionary<string, object?> { ["id"] = documentId }),
                new DbCommand("UPDATE document SET status = 'Open', version = version + 1 WHERE id = @id AND status = 'Paying';",
                    new Dictionary<string, object?> { ["id"] = documentId }),
                ChangeLog("document", documentId, at)
            ],
            cancellationToken);

    /// <summary>
    /// Lists the ids of every bill currently in Paying, oldest opened first.
    /// </summary>
    public async Task<IReadOnlyList<Guid>> GetPayingAsync(CancellationToken cancellationToken = default)
    {
        var result = await _bridge.QueryAsync(
            "SELECT id FROM document WHERE status = 'Paying' ORDER BY opened_at;", null, cancellationToken)
            .ConfigureAwait(false);
        // Rows whose id cannot be read come back as Guid.Empty and are dropped, so the list holds
        // only real ids.
        return result.Rows.Select(row => row.GetGuid("id") ?? Guid.Empty).Where(id => id != Guid.Empty).ToList();
    }

    /// <summary>The void of an original document: a closed one first, otherwise the newest open or paying one.</summary>
    public async Task<VoidInfo?> GetVoidOfAsync(Guid originalDocumentId, CancellationToken cancellationToken = default)
    {
        // Cancelled voids are skipped. Closed ranks 0 and sorts first, and within each rank the
        // newest opened wins. Example: an open void opened later and a closed void opened earlier
        // give the closed one; two open voids give the later one.
        var result = await _bridge.QueryAsync(
            """
            SELECT id, status, number FROM document
             WHERE original_document_id = @id AND kind = 'Void' AND status IN ('Open', 'Paying', 'Closed')
             ORDER BY CASE status WHEN 'Closed' THEN 0 ELSE 1 END, opened_at DESC
             LIMIT 1;
            """,
            new Dictionary<string, object?> { ["id"] = originalDocumentId }, cancellationToken).ConfigureAwait(false);
        // The number is passed as read and is null for a void that has not been closed.
        return result.First is { } row
            ? new VoidInfo(row.GetGuid("id") ?? Guid.Empty, Enum.Parse<DocumentStatus>(row.GetString("status")!), row.GetInt32("number"))
            : null;
    }

    /// <summary>
    /// Closes the bill in one batch and returns its new number. The steps, in order: raise the
    /// sequence counter, switch the header to Closed and copy the counter into it, replace the
    /// payments, add an outbox row and a change_log row, release an ad hoc table, then read the
    /// number back. If the bill is no longer Open or Paying, MustAffect fails the whole batch, so
    /// the counter raise is dropped with it.
    /// </summary>
    public async Task<int> CloseAsync(Document document, FiscalMode fiscalMode, DateTime closedAt, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Numbers are counted separately for each document kind and each year of the business
        // date.
        var sequenceParameters = new Dictionary<string, object?>
        {
            ["kind"] = document.Kind.ToString(),
            ["year"] = document.BusinessDate.Year
        };
        // The first close of a kind in a year inserts 1, and each later one adds 1: a last_number
        // of 41 becomes 42, and the UPDATE below reads that 42.
        var commands = new List<DbCommand>
        {
            new(@"INSERT INTO shop_sequence (kind, year, last_number) VALUES (@kind, @year, 1)
ON CONFLICT (kind, year) DO UPDATE SET last_number = last_number + 1;", sequenceParameters),
            // A bill that is no longer open or paying changes no row, and the whole batch fails.
            new(@"UPDATE document
   SET status = 'Closed',
       number = (SELECT last_number FROM shop_sequence WHERE kind = @kind AND year = @year),
       fiscal_mode = @fiscalMode, business_date = @businessDate,
       total_minor = @total, closed_at = @closedAt, closed_by_user_id = @userId,
       version = version + 1
 WHERE id = @id AND status IN ('Open', 'Paying');",
                new Dictionary<string, object?>
                {
                    ["kind"] = document.Kind.ToString(),
                    ["year"] = document.BusinessDate.Year,
                    ["fiscalMode"] = fiscalMode,
                    ["businessDate"] = document.BusinessDate,
                    ["total"] = document.Total.Minor,
                    ["closedAt"] = closedAt,
                    ["userId"] = document.OwnerUserId,
                    ["id"] = document.Id
                },
                MustAffect: 1)
        };
        // Payments are written again from the snapshot, stamped with the close time.
        commands.AddRange(ReplacePayments(document, closedAt));
        // Priority 20 and Pending status are fixed here; entity_id holds the id as text.
        commands.Add(new DbCommand(@"INSERT INTO outbox (id, entity_type, entity_id, priority, payload_json, status, created_at)
VALUES (@id, 'Document', @documentId, 20, @payload, 'Pending', @createdAt);",
            new Dictionary<string, object?>
            {
                ["id"] = _ids.NewId(),
                ["documentId"] = document.Id.ToString(),
                // The amount goes out in its wire form.
                ["payload"] = System.Text.Json.JsonSerializer.Serialize(new
                {
                    documentId = document.Id,
                    kind = document.Kind.ToString(),
                    gross = document.Total.ToWire(),
                    closedAt
                }),
                ["createdAt"] = closedAt
            }));
        // Logged at the close time, like the payments and the outbox row.
        commands.Add(ChangeLog("document", document.Id, closedAt));
        // A table opened only for this bill goes away with it; fixed tables stay.
        var tableId = document.TableId;
        // Placed after the status change, so this bill, now Closed, no longer keeps its ad hoc
        // table alive.
        if (tableId is { } releasedTable) commands.Add(ReleaseAdHocTable(releasedTable));
        // Kept last so that its result is the final entry of the batch, which is read below.
        commands.Add(new DbCommand("SELECT number FROM document WHERE id = @id;",
            new Dictionary<string, object?> { ["id"] = document.Id }, true));
        // Only the rows of the last command are used; the other results are not inspected.
        var batch = await _bridge.ExecuteBatchAsync(commands, cancellationToken).ConfigureAwait(false);
        // A missing row or a null number throws instead of returning a made-up number.
        return batch[^1].Rows?.First?.GetInt32("number")
            ?? throw new InvalidOperationException("The closed document did not come back with a number.");
    }

    /// <summary>A business day is closed once a fiscal closure is recorded for it.</summary>
    public async Task<bool> IsDayClosedAsync(DateOnly businessDate, CancellationToken cancellationToken = default)
    {
        // Only the existence of a row for the day is checked.
        var result = await _bridge.QueryAsync(
            "SELECT 1 AS found FROM fiscal_closure WHERE business_date = @day LIMIT 1;",
            new Dictionary<string, object?> { ["day"] = businessDate }, cancellationToken).ConfigureAwait(false);
        // True as soon as any fiscal_closure row exists for that date.
        return result.First is not null;
    }

    /// <summary>
    /// Only an Open bill can be cancelled; unlike CloseAsync, Paying is not accepted, and
    /// MustAffect fails the batch otherwise. closed_at takes the cancel time. Payments and lines
    /// are left as they are.
    /// </summary>
    public Task CancelAsync(Document document, DateTime cancelledAt, CancellationToken cancellationToken = default)
    {
        // The status change comes before the table release, so the cancelled bill no longer counts
        // as open there.
        var commands = new List<DbCommand>
        {
            new(@"UPDATE document SET status = 'Cancelled', closed_at = @at, version = version + 1
 WHERE id = @id AND status = 'Open';",
                new Dictionary<string, object?> { ["at"] = cancelledAt, ["id"] = document.Id },
                MustAffect: 1),
            ChangeLog("document", document.Id, cancelledAt)
        };
        // A table opened only for this bill goes away with it; fixed tables stay.
        var tableId = document.TableId;
        // A bill without a table skips the release entirely.
        if (tableId is { } releasedTable) commands.Add(ReleaseAdHocTable(releasedTable));
        return _bridge.ExecuteBatchAsync(commands, cancellationToken);
    }

    /// <summary>
    /// A null customerId clears the customer. There is no MustAffect, so on a bill that is not open
    /// nothing changes, yet the change_log row is still written.
    /// </summary>
    public Task SetCustomerAsync(Guid documentId, Guid? customerId, DateTime at, CancellationToken cancellationToken = default)
        => _bridge.ExecuteBatchAsync(
            [
                new DbCommand(@"UPDATE document SET customer_id = @customer, version = version + 1
 WHERE id = @id AND status = 'Open';",
                    new Dictionary<string, object?> { ["customer"] = customerId, ["id"] = documentId }),
                ChangeLog("document", documentId, at)
            ],
            cancellationToken);

    /// <summary>
    /// Moves lines from one bill to another in one batch. movedLines are inserted under
    /// targetDocumentId. sourceLineIds are deleted from the source with no round or status test.
    /// reducedLines keep the part of partially moved lines that stays behind. Both bills get an
    /// unguarded version raise and a change_log row.
    /// </summary>
    public Task MoveLinesAsync(Guid sourceDocumentId, Guid targetDocumentId, IReadOnlyList<DocumentLine> movedLines,
        IReadOnlyList<Guid> sourceLineIds, DateTime at,
        IReadOnlyList<DocumentLine>? reducedLines = null, CancellationToken cancellationToken = default,
        Document? newTarget = null)
    {
        // reducedLines and newTarget may be null; the two required lists may be empty.
        ArgumentNullException.ThrowIfNull(movedLines);
        ArgumentNullException.ThrowIfNull(sourceLineIds);
        var commands = new List<DbCommand>();
        // When newTarget is given, its header goes in before any line that refers to it.
        if (newTarget is not null)
        {
            // The target bill is created in the same batch as the moved lines.
            commands.Add(InsertHeader(newTarget));
        }
        // New target lines continue the target's own line_no sequence, one after another in list
        // order.
        foreach (var line in movedLines) commands.Add(InsertLine(targetDocumentId, line));
        // Each source line is deleted by id within the source bill; an id that is not there
        // changes nothing.
        foreach (var sourceLineId in sourceLineIds)
        {
            commands.Add(new DbCommand("DELETE FROM document_line WHERE id = @id AND document_id = @documentId;",
                new Dictionary<string, object?> { ["id"] = sourceLineId, ["documentId"] = sourceDocumentId }));
        }
        // Lines moved only in part keep the remainder in the source bill.
        foreach (var reduced in reducedLines ?? [])
        {
            // The same partial update as in ReduceLineAsync, but without the Active test.
            commands.Add(new DbCommand(
                @"UPDATE document_line
   SET quantity = @quantity,
       discount_amount = @discountAmount,
       total_minor = @total,
       version = version + 1
 WHERE id = @id AND document_id = @documentId;",
                LineParameters(sourceDocumentId, reduced)));
        }
        // BumpVersion has no status guard, so neither bill has to be open for the move to succeed.
        commands.Add(BumpVersion(sourceDocumentId));
        commands.Add(BumpVersion(targetDocumentId));
        // Both bills are logged at the same time.
        commands.Add(ChangeLog("document", sourceDocumentId, at));
        commands.Add(ChangeLog("document", targetDocumentId, at));
        return _bridge.ExecuteBatchAsync(commands, cancellationToken);
    }

    /// <summary>
    /// Like SetCustomerAsync: only an Open bill changes, and the change_log row is written either
    /// way.
    /// </summary>
    public Task ChangeOwnerAsync(Guid documentId, long newOwnerUserId, DateTime at, CancellationToken cancellationToken = default)
        => _bridge.ExecuteBatchAsync(
            [
                new DbCommand(@"UPDATE document SET owner_user_id = @owner, version = version + 1
 WHERE id = @id AND status = 'Open';",
                    new Dictionary<string, object?> { ["owner"] = newOwnerUserId, ["id"] = documentId }),
                ChangeLog("document", documentId, at)
            ],
            cancellationToken);

    /// <summary>
    /// Merges the source bill into the target in one batch. The lines are copied to the target,
    /// every source line is deleted, the guest counts are added up, and the source becomes
    /// Cancelled with a note naming the target id. Both guards use MustAffect, so a target or a
    /// source that is not open fails the whole merge.
    /// </summary>
    public Task MergeAsync(Guid sourceDocumentId, Guid targetDocumentId, IReadOnlyList<DocumentLine> movedLines, DateTime at,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(movedLines);
        // First, so that a target which is not open fails the batch before anything is written.
        var commands = new List<DbCommand> { BumpOpenVersion(targetDocumentId) };
        // movedLines are copied as given, so any merged-from fields have to be set by the caller.
        foreach (var line in movedLines) commands.Add(InsertLine(targetDocumentId, line));
        // Deletes every line of the source, whatever its status or round.
        commands.Add(new DbCommand("DELETE FROM document_line WHERE document_id = @id;", new Dictionary<string, object?> { ["id"] = sourceDocumentId }));
        // Runs before the source is cancelled and reads the source's current guests: 2 on the
        // target plus 3 on the source gives 5.
        commands.Add(new DbCommand("UPDATE document SET guests = guests + (SELECT guests FROM document WHERE id = @source) WHERE id = @target;",
            new Dictionary<string, object?> { ["source"] = sourceDocumentId, ["target"] = targetDocumentId }));
        // The source must still be Open; Paying or Closed fails the merge through MustAffect.
        commands.Add(new DbCommand(
            @"UPDATE document
   SET status = 'Cancelled', closed_at = @at, note = @note, version = version + 1
 WHERE id = @id AND status = 'Open';",
            new Dictionary<string, object?> { ["at"] = at, ["note"] = $"Споена со {targetDocumentId}", ["id"] = sourceDocumentId },
            MustAffect: 1));
        // Runs after the source is Cancelled, so the source no longer counts as open; the table
        // goes only if it is not fixed and no other Open or Paying bill uses it.
        commands.Add(new DbCommand(
            @"DELETE FROM zalmevex_table
 WHERE is_fixed = 0
   AND id = (SELECT table_id FROM document WHERE id = @source)
   AND NOT EXISTS (SELECT 1 FROM document o WHERE o.table_id = zalmevex_table.id AND o.status IN ('Open', 'Paying'));", new Dictionary<string, object?> { ["source"] = sourceDocumentId }));
        // A second version raise on the target, this time unguarded.
        commands.Add(BumpVersion(targetDocumentId));
        // Both bills are logged at the same time.
        commands.Add(ChangeLog("document", sourceDocumentId, at));
        commands.Add(ChangeLog("document", targetDocumentId, at));
        return _bridge.ExecuteBatchAsync(commands, cancellationToken);
    }

    /// <summary>
    /// copy is stored as given, not added to the earlier count. MustAffect fails the batch for a
    /// bill that is not Open, so no log row appears either.
    /// </summary>
    public Task RecordPreBillAsync(Guid documentId, int copy, DateTime at, CancellationToken cancellationToken = default)
        => _bridge.ExecuteBatchAsync(
            [
                // Only an open bill gets the pre-bill mark; the next confirmed round clears it.
                new DbCommand(@"UPDATE document
   SET pre_bill_printed_at = @at, pre_bill_copies = @copy, version = version + 1
 WHERE id = @id AND status = 'Open';",
                    new Dictionary<string, object?> { ["at"] = at, ["copy"] = copy, ["id"] = documentId },
                    MustAffect: 1),
                ChangeLog("document", documentId, at)
            ],
            cancellationToken);

    /// <summary>
    /// A negative count is stored as 0. There is no status guard, so a closed bill's guest count
    /// can change too.
    /// </summary>
    public Task SetGuestsAsync(Guid documentId, int guests, DateTime at, CancellationToken cancellationToken = default)
        => _bridge.ExecuteBatchAsync(
            [
                new DbCommand("UPDATE document SET guests = @guests, version = version + 1 WHERE id = @id;",
                    new Dictionary<string, object?> { ["guests"] = Math.Max(0, guests), ["id"] = documentId }),
                ChangeLog("document", documentId, at)
            ],
            cancellationToken);

    /// <summary>
    /// Every bill must move from exactly this table and be open. If one of them does not match, the
    /// MustAffect check fails the whole move, and no bill or note changes.
    /// </summary>
    public Task MoveToTableAsync(IReadOnlyList<Guid> documentIds, Guid fromTableId, Guid toTableId, string toTableName, DateTime at, CancellationToken cancellationToken = default)
    {
        // Only the list is checked; an empty list still moves the note and may drop the source
        // table.
        ArgumentNullException.ThrowIfNull(documentIds);
        var cmds = new List<DbCommand>();
        // Each bill gets its own guarded UPDATE and its own change_log row.
        foreach (var id in documentIds)
        {
            // The table id and the name shown on the bill are both replaced.
            cmds.Add(new DbCommand(
                @"UPDATE document
   SET table_id = @to, table_name = @name, version = version + 1
 WHERE id = @id AND table_id = @from AND status = 'Open';",
                new Dictionary<string, object?> { ["to"] = toTableId, ["name"] = toTableName, ["id"] = id, ["from"] = fromTableId },
                MustAffect: 1));
            // Logged under the bill's id, not the table's.
            cmds.Add(ChangeLog("document", id, at));
        }
        // The table note moves with the bills to the target table.
        cmds.Add(new DbCommand(
            @"INSERT INTO zalmevex_table_state (table_id, note, updated_at)
SELECT @to, note, @at FROM zalmevex_table_state WHERE table_id = @from AND note IS NOT NULL
ON CONFLICT (table_id) DO UPDATE SET note = excluded.note, updated_at = excluded.updated_at;",
            new Dictionary<string, object?> { ["to"] = toTableId, ["from"] = fromTableId, ["at"] = at }));
        // Runs after the copy above, so the note is read before it is cleared. If the source had
        // no note, the SELECT copies nothing and the target's own note stays.
        cmds.Add(new DbCommand(
            "UPDATE zalmevex_table_state SET note = NULL, updated_at = @at WHERE table_id = @from;",
            new Dictionary<string, object?> { ["from"] = fromTableId, ["at"] = at }));
        // A non-fixed source table goes away once no open or paying bill is left on it.
        cmds.Add(new DbCommand(
            @"DELETE FROM zalmevex_table
 WHERE id = @from AND is_fixed = 0
   AND NOT EXISTS (SELECT 1 FROM document WHERE table_id = @from AND status IN ('Open', 'Paying'));",
            new Dictionary<string, object?> { ["from"] = fromTableId }));
        // Bills, notes and the table removal succeed or fail together.
        return _bridge.ExecuteBatchAsync(cmds, cancellationToken);
    }

    /// <summary>Undoes a merge: the former bill is written again with its lines, those lines leave the target<br/>
    ///     and the guests go back.</summary>
    public Task UnmergeAsync(Guid targetDocumentId, Guid? targetTableId, Document restored,
        IReadOnlyList<DocumentLine> restoredLines, IReadOnlyList<Guid> targetLineIds, int guestsBack, DateTime at,
        CancellationToken cancellationToken = default)
    {
        // All three inputs must be non-null; guestsBack may be any value and is clamped below.
        ArgumentNullException.ThrowIfNull(restored);
        ArgumentNullException.ThrowIfNull(restoredLines);
        ArgumentNullException.ThrowIfNull(targetLineIds);
        var commands = new List<DbCommand>();
        // Null means the former bill had no table, and the table steps are skipped.
        var formerTableId = restored.TableId;
        // Inserts the former table only when no row with its id exists. The section comes from the
        // target's table, and without one from the first active section by sort_order. name_key is
        // the trimmed lowercase name, so " Terrace 3 " gives "terrace 3". The new row is active
        // and not fixed, with grid 0,0, no seats and version 1.
        if (formerTableId is { } formerTable)
        {
            // The former table is created again if it is gone, and activated.
            commands.Add(new DbCommand(
                @"INSERT INTO zalmevex_table (id, section_id, name, name_key, grid_row, grid_col, seats, is_active,
                         is_fixed, version)
SELECT @id, IFNULL((SELECT section_id FROM zalmevex_table WHERE id = @targetTable),
                   (SELECT id FROM zalmevex_section WHERE is_active = 1 ORDER BY sort_order LIMIT 1)),
       @name, @key, 0, 0, 0, 1, 0, 1
 WHERE NOT EXISTS (SELECT 1 FROM zalmevex_table WHERE id = @id);",
                new Dictionary<string, object?>
                {
                    ["id"] = formerTable, ["targetTable"] = targetTableId,
                    ["name"] = restored.TableName, ["key"] = restored.TableName.Trim().ToLowerInvariant()
                }));
            // A table row that still exists but was deactivated is switched back on; an active one
            // is not touched.
            commands.Add(new DbCommand(
                "UPDATE zalmevex_table SET is_active = 1, version = version + 1 WHERE id = @id AND is_active = 0;",
                new Dictionary<string, object?> { ["id"] = formerTable }));
        }
        // The restored header starts at version 1 and takes the current vertical, not the one it
        // was first written with.
        commands.Add(InsertHeader(restored));
        // The restored lines get fresh line numbers from 1 upward, in list order.
        commands.AddRange(restoredLines.Select(line => InsertLine(restored.Id, line)));
        // With MustAffect on each delete, a line id no longer on the target fails the whole
        // unmerge.
        foreach (var id in targetLineIds)
        {
            commands.Add(new DbCommand(
                "DELETE FROM document_line WHERE id = @id AND document_id = @document;",
                new Dictionary<string, object?> { ["id"] = id, ["document"] = targetDocumentId },
                MustAffect: 1));
        }
        // Clamped on both sides: 5 guests with 3 back leaves 2, with 7 back leaves 0, and a
        // negative guestsBack subtracts nothing. MustAffect with the Open test fails the batch
        // when the target is not open.
        commands.Add(new DbCommand(
            "UPDATE document SET guests = MAX(0, guests - @guests), version = version + 1 WHERE id = @id AND status = 'Open';",
            new Dictionary<string, object?> { ["guests"] = Math.Max(0, guestsBack), ["id"] = targetDocumentId },
            MustAffect: 1));
        // Logged under both the restored bill and the target.
        commands.Add(ChangeLog("document", restored.Id, at));
        commands.Add(ChangeLog("document", targetDocumentId, at));
        return _bridge.ExecuteBatchAsync(commands, cancellationToken);
    }

    /// <summary>
    /// Runs three steps in a fixed order on a bill that has no lines. The table delete comes first,
    /// while the bill still exists, so its table_id can be looked up, and the bill itself is left
    /// out of the open-bill test. If the bill is referenced by splits, voids, rounds, payments or
    /// fiscal records, it is marked Cancelled; the final delete then skips it, because it is no
    /// longer Open or Paying. If the bill has lines, every step changes nothing and only the
    /// change_log row is written.
    /// </summary>
    public Task DeleteEmptyAsync(Guid documentId, CancellationToken cancellationToken = default)
        => _bridge.ExecuteBatchAsync(
            [
                new DbCommand(@"DELETE FROM zalmevex_table
 WHERE is_fixed = 0
   AND id = (SELECT table_id FROM document WHERE id = @id)
   AND NOT EXISTS (SELECT 1 FROM document_line WHERE document_id = @id)
   AND NOT EXISTS (SELECT 1 FROM document o WHERE o.table_id = zalmevex_table.id AND o.id <> @id AND o.status IN ('Open', 'Paying'));",
                    new Dictionary<string, object?> { ["id"] = documentId }),
                // An empty bill that other records still refer to is cancelled instead of deleted.
                new DbCommand(
                    @"UPDATE document SET status = 'Cancelled', closed_at = @at, version = version + 1
 WHERE id = @id AND status IN ('Open', 'Paying')
   AND NOT EXISTS (SELECT 1 FROM document_line WHERE document_id = @id)
   AND (EXISTS (SELECT 1 FROM document c WHERE c.split_from_document_id = @id OR c.original_document_id = @id)
        OR EXISTS (SELECT 1 FROM document_round WHERE document_id = @id)
        OR EXISTS (SELECT 1 FROM document_payment WHERE document_id = @id)
        OR EXISTS (SELECT 1 FROM fiscal_job WHERE document_id = @id)
        OR EXISTS (SELECT 1 FROM fiscal_recovered_receipt WHERE document_id = @id));",
                    new Dictionary<string, object?> { ["id"] = documentId, ["at"] = Now }),
                new DbCommand(
                    @"DELETE FROM document
 WHERE id = @id AND status IN ('Open', 'Paying')
   AND NOT EXISTS (SELECT 1 FROM document_line WHERE document_id = @id);",
                    new Dictionary<string, object?> { ["id"] = documentId }),
                ChangeLog("document", documentId, Now)
            ],
            cancellationToken);

    /// <summary>
    /// Lines are deleted only when the bill is Open and unnumbered. The header is deleted only
    /// under the same test and only when the bill has no payments. With no MustAffect, a bill that
    /// does not qualify leaves the batch without error.
    /// </summary>
    public Task DeleteOpenAsync(Guid documentId, CancellationToken cancellationToken = default)
        => _bridge.ExecuteBatchAsync(
            [
                new DbCommand(
                    @"DELETE FROM document_line
 WHERE document_id = @id
   AND EXISTS (SELECT 1 FROM document d
                WHERE d.id = @id AND d.status = 'Open' AND d.number IS NULL);",
                    new Dictionary<string, object?> { ["id"] = documentId }),
                new DbCommand(
                @"DELETE FROM document
 WHERE id = @id AND status = 'Open' AND number IS NULL
   AND NOT EXISTS (SELECT 1 FROM document_payment WHERE document_id = @id);",
                    new Dictionary<string, object?> { ["id"] = documentId }),
                ChangeLog("document", documentId, Now)
            ],
            cancellationToken);

    // ================================================================ Reads

    public async Task<IReadOnlyList<OpenDocumentInfo>> GetOpenAsync(long? ownerUserId = null, CancellationToken cancellationToken = default)
    {
        // One row per Open or Paying bill, oldest first. total sums total_minor over Active lines
        // only, and rounds is the highest round_no, 0 for none. last_order is the latest round
        // confirmation or null. merged joins the distinct source table names of active merged
        // lines with commas, or is empty. A null owner returns every owner's bills.
        var result = await _bridge.QueryAsync(
            @"SELECT d.id, d.kind, d.table_id, d.table_name, d.owner_user_id, d.opened_at, d.guests, d.pre_bill_printed_at,
       IFNULL((SELECT SUM(total_minor) FROM document_line l
                WHERE l.document_id = d.id AND l.status = 'Active'), 0) AS total,
       IFNULL((SELECT MAX(round_no) FROM document_line l WHERE l.document_id = d.id), 0) AS rounds,
       (SELECT MAX(r.confirmed_at) FROM document_round r WHERE r.document_id = d.id) AS last_order,
       IFNULL((SELECT GROUP_CONCAT(DISTINCT l.merged_from_table) FROM document_line l
                WHERE l.document_id = d.id AND l.status = 'Active'
                  AND l.merged_from_document_id IS NOT NULL), '') AS merged
  FROM document d
 WHERE d.status IN ('Open', 'Paying')
   AND (@owner IS NULL OR d.owner_user_id = @owner)
 ORDER BY d.opened_at;",
            new Dictionary<string, object?> { ["owner"] = ownerUserId }, cancellationToken).ConfigureAwait(false);
        // Each row goes through MapOpen.
        return result.Rows.Select(MapOpen).ToList();
    }

    public async Task<OpenDocumentInfo?> GetOpenForTableAsync(Guid tableId, CancellationToken cancellationToken = default)
    {
        // The same columns as GetOpenAsync for one table; with several bills on the table, the
        // earliest opened is returned.
        var result = await _bridge.QueryAsync(
            @"SELECT d.id, d.kind, d.table_id, d.table_name, d.owner_user_id, d.opened_at, d.guests, d.pre_bill_printed_at,
       IFNULL((SELECT SUM(total_minor) FROM document_line l
                WHERE l.document_id = d.id AND l.status = 'Active'), 0) AS total,
       IFNULL((SELECT MAX(round_no) FROM document_line l WHERE l.document_id = d.id), 0) AS rounds,
       (SELECT MAX(r.confirmed_at) FROM document_round r WHERE r.document_id = d.id) AS last_order,
       IFNULL((SELECT GROUP_CONCAT(DISTINCT l.merged_from_table) FROM document_line l
                WHERE l.document_id = d.id AND l.status = 'Active'
                  AND l.merged_from_document_id IS NOT NULL), '') AS merged
  FROM document d
 WHERE d.status IN ('Open', 'Paying') AND d.table_id = @tableId
 ORDER BY d.opened_at LIMIT 1;",
            new Dictionary<string, object?> { ["tableId"] = tableId }, cancellationToken).ConfigureAwait(false);
        // Null when the table has no Open or Paying bill.
        return result.First is { } row ? MapOpen(row) : null;
    }

    /// <summary>
    /// The positional order has to match the OpenDocumentInfo constructor. Missing counts become 0,
    /// a missing total becomes zero money, and missing times become DateTime.MinValue or stay null.
    /// </summary>
    private static OpenDocumentInfo MapOpen(DbRow row) => new(
        row.GetGuid("id") ?? Guid.Empty,
        Enum.Parse<DocumentKind>(row.GetString("kind")!),
        row.GetGuid("table_id"),
        row.GetString("table_name") ?? string.Empty,
        row.GetInt64("owner_user_id") ?? 0,
        row.GetDateTime("opened_at") ?? DateTime.MinValue,
        new Money(row.GetInt64("total") ?? 0),
        row.GetInt32("rounds") ?? 0,
        row.GetInt32("guests") ?? 0,
        row.GetDateTime("last_order"),
        row.GetString("merged") ?? string.Empty,
        row.GetDateTime("pre_bill_printed_at"));

    /// <summary>
    /// One business day, for every owner: the range overload with first equal to last.
    /// </summary>
    public Task<IReadOnlyList<ClosedDocumentInfo>> GetClosedAsync(DateOnly businessDate, CancellationToken cancellationToken = default)
        => GetClosedAsync(businessDate, businessDate, null, cancellationToken);

    /// <summary>Closed bills over a date range, optionally for one owner, with the number of the void that cancels each.</summary>
    public async Task<IReadOnlyList<ClosedDocumentInfo>> GetClosedAsync(DateOnly first, DateOnly last, long? ownerUserId, CancellationToken cancellationToken = default)
    {
        // Dates are sent as yyyy-MM-dd text, so BETWEEN includes both ends. voided_by is the
        // number of a closed void of the bill, or null if there is none. Newest closed first.
        var result = await _bridge.QueryAsync(
            @"SELECT d.id, d.kind, d.number, d.table_name, d.owner_user_id, d.closed_at,
       d.total_minor, d.fiscal_mode,
       -- „+v.status“: never by the status, always by ix_document_original. With ix_document_status_day (0045)
       -- SQLite took the status for this look-up and read every closed bill for every row - the till froze
       -- under the owner's overview (owner, 2.11.2026)
       (SELECT v.number FROM document v
         WHERE v.original_document_id = d.id AND v.kind = 'Void' AND +v.status = 'Closed'
         LIMIT 1) AS voided_by
  FROM document d
 WHERE d.status = 'Closed' AND d.business_date BETWEEN @first AND @last
   AND (@owner IS NULL OR d.owner_user_id = @owner)
 ORDER BY d.closed_at DESC;",
            new Dictionary<string, object?> { ["first"] = first.ToString("yyyy-MM-dd"), ["last"] = last.ToString("yyyy-MM-dd"), ["owner"] = ownerUserId },
            cancellationToken).ConfigureAwait(false);
        // A null number reads as 0 and a null fiscal_mode as Fiscal, so older rows without it
        // still map.
        return result.Rows.Select(row => new ClosedDocumentInfo(
            row.GetGuid("id") ?? Guid.Empty,
            Enum.Parse<DocumentKind>(row.GetString("kind")!),
            row.GetInt32("number") ?? 0,
            row.GetString("table_name") ?? string.Empty,
            row.GetInt64("owner_user_id") ?? 0,
            row.GetDateTime("closed_at") ?? DateTime.MinValue,
            new Money(row.GetInt64("total_minor") ?? 0),
            Enum.Parse<FiscalMode>(row.GetString("fiscal_mode") ?? nameof(FiscalMode.Fiscal)),
            row.GetInt32("voided_by"))).ToList();
    }
}
