/*
 * Moves locally created product groups, products and active users into Stratus in two steps.
 * PlanAsync reads the local rows that have no remote_id yet and pairs each one with an already
 * linked row by folded name, code or username, giving each item an action. RunAsync then handles
 * groups, then products, then users. Matched items are merged into the linked row or retired,
 * retired items are soft-deleted, and new items are sent in batches; ApplyAsync turns each batch's
 * answers into remote_id links. Every step writes its outcome onto the shared MigrationItem
 * objects, and the final report is counted from them, while a separate state string is kept under
 * StateKey in sys_setting.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Stratus;

/// <summary>
/// Први прием на артиклите, групите и корисниците од локалната работна станица во Stratus.
///
/// Прво се споредува со она што веќе е во Stratus: ист назив / иста шифра значи ист артикъл, и тогаш
/// се прашува дали да се замени со него или да остане овде како посебен. Ова е намерно не-автоматско:
/// артиклите се разликуваат само по шифра, и е тешко да се каже кој е ист од два слични на хартија.
///
/// Серверот прима по 5 наеднаш, па се праќа секоја партија посебно; така еден рогобатен артикл не ги носи
/// сите останати.
/// </summary>
public sealed class CatalogueMigration
{
    /// <summary>
    /// Key of the single sys_setting row read by GetStateAsync and written by SetStateAsync.
    /// </summary>
    public const string StateKey = "stratus.migration";

    /// <summary>
    /// Number of items per import request; 12 new products, for example, go out as requests of 5, 5
    /// and 2.
    /// </summary>
    private const int BatchSize = 5;

    private readonly StratusClient _client;
    private readonly IDbBridge _bridge;
    /// <summary>
    /// Folder with local pictures; when it is null or empty, PictureOf sends no picture at all.
    /// </summary>
    private readonly string? _imagesFolder;
    /// <summary>
    /// Optional; every log call goes through ?. so a null logger just skips logging.
    /// </summary>
    private readonly ILogger<CatalogueMigration>? _log;

    public CatalogueMigration(StratusClient client, IDbBridge bridge,
        string? imagesFolder = null, ILogger<CatalogueMigration>? log = null)
    {
        _client = client;
        _bridge = bridge;
        _imagesFolder = imagesFolder;
        _log = log;
    }

    /// <summary>Сликата се бара по вид и шифра на објектот, така групата и артиклот со ист број не ја делат истата слика.</summary>
    private string PictureOf(string objectType, long id, bool chosenHere)
    {
        // Empty text means "no picture" in the payload; it is returned when the picture was not
        // chosen on this station or no folder is set.
        if (!chosenHere || string.IsNullOrEmpty(_imagesFolder)) return string.Empty;
        try
        {
            // Invariant formatting keeps the id free of culture separators, so group 42 is read
            // from "group-42.png".
            string path = Path.Combine(_imagesFolder, string.Create(CultureInfo.InvariantCulture, $"{objectType}-{id}.png"));
            // A missing file also gives empty text; an existing file is sent as the Base64 of its
            // raw bytes.
            return File.Exists(path) ? Convert.ToBase64String(File.ReadAllBytes(path)) : string.Empty;
        }
        catch (IOException ex)
        {
            // Only IOException is caught here; the picture is logged and dropped so the item is
            // still sent without it.
            _log?.LogWarning(ex, "Catalogue migration: the picture of {Type} {Id} could not be read", objectType, id);
            return string.Empty;
        }
    }

    public async Task<string> GetStateAsync(CancellationToken cancellationToken = default)
    {
        // Parameterised lookup of the one state row by its key.
        var result = await _bridge.QueryAsync(
            "SELECT value FROM sys_setting WHERE key = @key;",
            new Dictionary<string, object?> { ["key"] = StateKey }, cancellationToken).ConfigureAwait(false);
        // With no stored row, the state reads as the empty string rather than null.
        return result.First?.GetString("value") ?? string.Empty;
    }

    public Task SetStateAsync(string state, CancellationToken cancellationToken = default)
    {
        // Upsert: the first save inserts the row and later saves overwrite its value, relying on a
        // unique constraint on key for ON CONFLICT.
        return _bridge.ExecuteAsync(
            "INSERT INTO sys_setting (key, value) VALUES (@key, @value)\n" +
            "ON CONFLICT (key) DO UPDATE SET value = excluded.value;",
            new Dictionary<string, object?> { ["key"] = StateKey, ["value"] = state }, cancellationToken);
    }

    public async Task<int> CountLocalAsync(CancellationToken cancellationToken = default)
    {
        // The filters match the three plan queries, so the count equals the number of items
        // PlanAsync would list; 2 groups, 10 products and 1 active user give 13.
        var result = await _bridge.QueryAsync(
            "SELECT (SELECT COUNT(*) FROM md_product_group WHERE is_local = 1 AND remote_id IS NULL AND removed = 0)\n" +
            "     + (SELECT COUNT(*) FROM md_product WHERE is_local = 1 AND remote_id IS NULL AND removed = 0)\n" +
            "     + (SELECT COUNT(*) FROM md_user WHERE is_local = 1 AND remote_id IS NULL AND removed = 0 AND is_active = 1)\n" +
            "       AS cnt;",
            null, cancellationToken).ConfigureAwait(false);
        // A missing row reads as 0; the 64-bit count is narrowed to int.
        return (int)(result.First?.GetInt64("cnt") ?? 0);
    }

    /// <summary>
    /// Пресметува што треба да се прати и со што е веќе во Stratus.
    /// </summary>
    public async Task<MigrationPlan> PlanAsync(CancellationToken cancellationToken = default)
    {
        // Each planner fills its own list on the shared plan and reads only its own table.
        var plan = new MigrationPlan();
        await PlanGroupsAsync(plan, cancellationToken).ConfigureAwait(false);
        await PlanProductsAsync(plan, cancellationToken).ConfigureAwait(false);
        await PlanUsersAsync(plan, cancellationToken).ConfigureAwait(false);
        return plan;
    }

    private async Task PlanGroupsAsync(MigrationPlan plan, CancellationToken cancellationToken)
    {
        // Only rows never synced (remote_id null) and not removed are planned, sorted by name for
        // display.
        var localRows = await _bridge.QueryAsync(
            "SELECT id, name FROM md_product_group\n" +
            " WHERE is_local = 1 AND remote_id IS NULL AND removed = 0 ORDER BY name;",
            null, cancellationToken).ConfigureAwait(false);
        // Rows already linked to Stratus; only these can be offered as the match.
        var remoteRows = await _bridge.QueryAsync(
            "SELECT id, name FROM md_product_group WHERE remote_id IS NOT NULL AND removed = 0;",
            null, cancellationToken).ConfigureAwait(false);

        // Keyed by folded name; when several linked groups share a key, the first row in query
        // order wins, so "Drinks " and "drinks" land on one entry.
        var remoteByTitle = remoteRows.Rows
            .GroupBy(r => Fold(r.GetString("name")))
            .ToDictionary(g => g.Key, g => g.First());

        foreach (var row in localRows.Rows)
        {
            string title = row.GetString("name") ?? string.Empty;
            // Without a match, CandidateId stays 0 and the item is planned as new.
            var match = remoteByTitle.GetValueOrDefault(Fold(title));
            // A group with the same folded name is taken as the same group straight away
            // (MatchTo), with no question.
            plan.Groups.Add(new MigrationItem
            {
                Kind = MigrationKind.Group,
                LocalId = row.GetInt64("id") ?? 0,
                Title = title,
                CandidateId = match?.GetInt64("id") ?? 0,
                CandidateTitle = match?.GetString("name") ?? string.Empty,
                CandidateReason = match is null ? string.Empty : "ист назив",
                Action = match is null ? MigrationAction.SendAsNew : MigrationAction.MatchTo,
            });
        }
    }

    private async Task PlanProductsAsync(MigrationPlan plan, CancellationToken cancellationToken)
    {
        var localRows = await _bridge.QueryAsync(
            "SELECT id, code, name, price_with_vat, uom FROM md_product\n" +
            " WHERE is_local = 1 AND remote_id IS NULL AND removed = 0 ORDER BY name;",
            null, cancellationToken).ConfigureAwait(false);
        var remoteRows = await _bridge.QueryAsync(
            "SELECT id, code, name FROM md_product WHERE remote_id IS NOT NULL AND removed = 0;",
            null, cancellationToken).ConfigureAwait(false);

        // Two lookups over linked products, by folded code and by folded name, each keeping the
        // first row for a repeated key.
        var remoteByCode = remoteRows.Rows
            .GroupBy(r => Fold(r.GetString("code")))
            .ToDictionary(g => g.Key, g => g.First());
        var remoteByTitle = remoteRows.Rows
            .GroupBy(r => Fold(r.GetString("name")))
            .ToDictionary(g => g.Key, g => g.First());

        foreach (var row in localRows.Rows)
        {
            string code = row.GetString("code") ?? string.Empty;
            string title = row.GetString("name") ?? string.Empty;
            var byCode = remoteByCode.GetValueOrDefault(Fold(code));
            var byTitle = remoteByTitle.GetValueOrDefault(Fold(title));

            DbRow? match = null;
            string reason = string.Empty;
            bool sure = false;
            // The match counts as sure only when code and name lead to the same linked row. Local
            // "101 Milk" against linked "101 milk" gives MatchTo, while against linked "205 Milk"
            // it gives a name-only candidate and Ask.
            if (byCode is not null && byTitle is not null && byCode.GetInt64("id") == byTitle.GetInt64("id"))
            {
                match = byCode;
                reason = "ист шифра и назив";
                sure = true;
            }
            else if (byTitle is not null)
            {
                match = byTitle;
                reason = "ист назив, друга шифра";
            }
            else if (byCode is not null)
            {
                match = byCode;
                reason = "иста шифра, друг назив";
            }

            // Prices are kept as whole cents; 1250 becomes 12.50 and is shown as "12.50" with a
            // dot whatever the culture.
            long priceCents = row.GetInt64("price_with_vat") ?? 0;
            decimal price = priceCents / 100m;
            plan.Products.Add(new MigrationItem
            {
                Kind = MigrationKind.Product,
                LocalId = row.GetInt64("id") ?? 0,
                Title = code + "  " + title,
                Detail = price.ToString("0.00", CultureInfo.InvariantCulture),
                CandidateId = match?.GetInt64("id") ?? 0,
                CandidateTitle = match is null ? string.Empty : match.GetString("code") + "  " + match.GetString("name"),
                CandidateReason = reason,
                Action = match is null ? MigrationAction.SendAsNew : sure ? MigrationAction.MatchTo : MigrationAction.Ask,
            });
        }
    }

    private async Task PlanUsersAsync(MigrationPlan plan, CancellationToken cancellationToken)
    {
        var localRows = await _bridge.QueryAsync(
            "SELECT id, username, display_name, is_supervisor FROM md_user\n" +
            " WHERE is_local = 1 AND remote_id IS NULL AND removed = 0 AND is_active = 1 ORDER BY display_name;",
            null, cancellationToken).ConfigureAwait(false);
        var remoteRows = await _bridge.QueryAsync(
            "SELECT id, username, display_name FROM md_user WHERE remote_id IS NOT NULL AND removed = 0;",
            null, cancellationToken).ConfigureAwait(false);

        // Users are matched only by folded username; display names are not compared.
        var remoteByName = remoteRows.Rows
            .GroupBy(r => Fold(r.GetString("username")))
            .ToDictionary(g => g.Key, g => g.First());

        foreach (var row in localRows.Rows)
        {
            string name = row.GetString("username") ?? string.Empty;
            var match = remoteByName.GetValueOrDefault(Fold(name));
            plan.Users.Add(new MigrationItem
            {
                Kind = MigrationKind.User,
                LocalId = row.GetInt64("id") ?? 0,
                Title = row.GetString("display_name") is { Length: > 0 } disp ? disp : name,
                Detail = row.GetBoolean("is_supervisor") ? "супервизор" : string.Empty,
                CandidateId = match?.GetInt64("id") ?? 0,
                CandidateTitle = match?.GetString("username") ?? string.Empty,
                CandidateReason = match is null ? string.Empty : "исто име",
                Action = match is null ? MigrationAction.SendAsNew : MigrationAction.MatchTo,
            });
        }
    }

    /// <summary>
    /// Null becomes empty, outer spaces are dropped and letters are lowered invariantly, so " ABC "
    /// and "abc" compare equal.
    /// </summary>
    private static string Fold(string? text) => (text ?? string.Empty).Trim().ToLowerInvariant();

    public async Task<MigrationReport> RunAsync(
        MigrationPlan plan,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // 1. Прво групите - артиклите имаат група.
        progress?.Report("Групи …");
        // Linking a sent group writes its remote_id, and the product payload reads that id through
        // its group, so a product in a newly sent group gets a server group id only if groups run
        // first.
        await RunGroupsAsync(plan.Groups, cancellationToken).ConfigureAwait(false);

        progress?.Report("Артикли …");
        await RunProductsAsync(plan.Products, cancellationToken).ConfigureAwait(false);

        progress?.Report("Корисници …");
        await RunUsersAsync(plan.Users, cancellationToken).ConfigureAwait(false);

        // Counts come from the action and Failed flag on each item; a failed item counts only as
        // failed, and an item still at Ask is counted nowhere unless it failed.
        int sent = plan.All.Count(i => i.Action == MigrationAction.SendAsNew && !i.Failed);
        int exists = plan.All.Count(i => i.Action == MigrationAction.MatchTo && !i.Failed);
        int skipped = plan.All.Count(i => i.Action == MigrationAction.Retire && !i.Failed);
        int failed = plan.All.Count(i => i.Failed);
        // Each failure is reported as its title and outcome joined by a colon.
        var failures = plan.All.Where(i => i.Failed).Select(i => i.Title + ": " + i.Outcome).ToList();
        return new MigrationReport(sent, exists, skipped, failed, failures);
    }

    // Серверот прима по BatchSize наеднаш, па прима секоја партија посебно; така еден рогобатен објект не ги носи сите.
    private async Task RunGroupsAsync(List<MigrationItem> items, CancellationToken cancellationToken)
    {
        // CandidateId is the id of a local row already linked to Stratus, so matching just moves
        // products onto that row locally and sends nothing.
        foreach (var item in items.Where(i => i.Action == MigrationAction.MatchTo))
        {
            await MergeGroupAsync(item.LocalId, item.CandidateId, cancellationToken).ConfigureAwait(false);
            item.Outcome = "заменета со групата од Stratus";
        }

        // Retiring only soft-deletes the group; its products keep their group_id.
        foreach (var item in items.Where(i => i.Action == MigrationAction.Retire))
        {
            await _bridge.ExecuteAsync(
                "UPDATE md_product_group SET removed = 1 WHERE id = @id;",
                new Dictionary<string, object?> { ["id"] = item.LocalId }, cancellationToken).ConfigureAwait(false);
            item.Outcome = "отстранета";
        }

        // Only items still planned as new are sent, in chunks of BatchSize.
        var toSend = items.Where(i => i.Action == MigrationAction.SendAsNew).ToList();
        foreach (var batch in toSend.Chunk(BatchSize))
        {
            var payload = new List<object>();
            foreach (var item in batch)
            {
                // Each group is reread so the payload holds current values; if the row is gone,
                // the planned title and empty fields are sent.
                var r = (await _bridge.QueryAsync(
                    "SELECT name, short_name, color, image_is_local FROM md_product_group WHERE id = @id;",
                    new Dictionary<string, object?> { ["id"] = item.LocalId }, cancellationToken).ConfigureAwait(false)).First;

                payload.Add(new
                {
                    client_id = item.LocalId,
                    name = r?.GetString("name") ?? item.Title,
                    short_name = r?.GetString("short_name") ?? string.Empty,
                    color = r?.GetString("color") ?? string.Empty,
                    is_active = true,
                    picture_base64 = PictureOf("group", item.LocalId, r?.GetBoolean("image_is_local") ?? false),
                });
            }

            // One JSON array per chunk; ApplyAsync then handles each item's answer, so one bad
            // group fails only itself.
            var response = await _client.ImportGroupsAsync(
                JsonSerializer.Serialize(payload), cancellationToken).ConfigureAwait(false);
            await ApplyAsync(batch, response, LinkGroupAsync, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task LinkGroupAsync(long localId, long remoteId, CancellationToken cancellationToken)
    {
        // Checks whether any other local row already holds this server id; if so, this row is
        // merged into it instead of becoming a second link to the same id.
        var existing = (await _bridge.QueryAsync(
            "SELECT id FROM md_product_group WHERE remote_id = @remote AND id <> @id;",
            new Dictionary<string, object?> { ["remote"] = remoteId, ["id"] = localId }, cancellationToken).ConfigureAwait(false)).First?.GetInt64("id");
        if (existing is long into)
        {
            await MergeGroupAsync(localId, into, cancellationToken).ConfigureAwait(false);
            return;
        }

        await _bridge.ExecuteAsync(
            "UPDATE md_product_group SET remote_id = @remote WHERE id = @id;",
            new Dictionary<string, object?> { ["remote"] = remoteId, ["id"] = localId }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Products are moved to the target group before this group is soft-deleted; both commands go
    /// to ExecuteBatchAsync as one batch.
    /// </summary>
    private Task MergeGroupAsync(long localId, long intoId, CancellationToken cancellationToken)
    {
        return _bridge.ExecuteBatchAsync(
        [
            new DbCommand("UPDATE md_product SET group_id = @into WHERE group_id = @id;",
                new Dictionary<string, object?> { ["into"] = intoId, ["id"] = localId }),
            new DbCommand("UPDATE md_product_group SET removed = 1 WHERE id = @id;",
                new Dictionary<string, object?> { ["id"] = localId }),
        ], cancellationToken);
    }

    private async Task RunProductsAsync(List<MigrationItem> items, CancellationToken cancellationToken)
    {
        // Matching a product moves its quick-layout buttons to the linked row and removes the
        // local one.
        foreach (var item in items.Where(i => i.Action == MigrationAction.MatchTo))
        {
            await MergeProductAsync(item.LocalId, item.CandidateId, cancellationToken).ConfigureAwait(false);
            item.Outcome = "заменет со артиклот од Stratus";
        }

        foreach (var item in items.Where(i => i.Action == MigrationAction.Retire))
        {
            await _bridge.ExecuteAsync(
                "UPDATE md_product SET removed = 1 WHERE id = @id;",
                new Dictionary<string, object?> { ["id"] = item.LocalId }, cancellationToken).ConfigureAwait(false);
            item.Outcome = "отстранет";
        }

        var toSend = items.Where(i => i.Action == MigrationAction.SendAsNew).ToList();
        foreach (var batch in toSend.Chunk(BatchSize))
        {
            var payload = new List<object>();
            foreach (var item in batch)
            {
                // LEFT JOIN plus IFNULL means a product with no group, or with a group not yet
                // linked, sends group_server_id 0.
                var row = (await _bridge.QueryAsync(
                    "SELECT p.code, p.name, p.short_name, p.uom, p.price_with_vat, p.vat_group, p.made_in_mk,\n" +
                    "       p.button_color, p.image_is_local, IFNULL(g.remote_id, 0) AS group_remote_id\n" +
                    "  FROM md_product p\n" +
                    "  LEFT JOIN md_product_group g ON g.id = p.group_id\n" +
                    " WHERE p.id = @id;",
                    new Dictionary<string, object?> { ["id"] = item.LocalId }, cancellationToken).ConfigureAwait(false)).First;

                // A product that has vanished is marked failed and left out of the payload, so the
                // payload and the sendable list below keep the same items in the same order.
                if (row is null)
                {
                    item.Failed = true;
                    item.Outcome = "артиклот не постои";
                    continue;
                }

                // Only barcodes that are not removed are sent.
                var barcodes = await _bridge.QueryAsync(
                    "SELECT barcode FROM md_barcode WHERE product_id = @id AND removed = 0;",
                    new Dictionary<string, object?> { ["id"] = item.LocalId }, cancellationToken).ConfigureAwait(false);

                long priceCents = row.GetInt64("price_with_vat") ?? 0;
                payload.Add(new
                {
                    client_id = item.LocalId,
                    code = row.GetString("code") ?? string.Empty,
                    name = row.GetString("name") ?? string.Empty,
                    short_name = row.GetString("short_name") ?? string.Empty,
                    group_server_id = row.GetInt64("group_remote_id") ?? 0,
                    uom = row.GetString("uom") ?? string.Empty,
                    price_with_vat = (priceCents / 100m).ToString("0.00", CultureInfo.InvariantCulture),
                    vat_group = row.GetString("vat_group") ?? "A",
                    made_in_mk = row.GetBoolean("made_in_mk"),
                    button_color = row.GetString("button_color") ?? string.Empty,
                    picture_base64 = PictureOf("product", item.LocalId, row.GetBoolean("image_is_local")),
                    hide_from_cashier = false,
                    barcodes = barcodes.Rows.Select(b => b.GetString("barcode") ?? string.Empty).ToList(),
                });
            }

            // Only items that reached the payload are passed on; a chunk where every product
            // vanished sends no request.
            var sendable = batch.Where(i => !i.Failed).ToArray();
            if (sendable.Length == 0) continue;

            var response = await _client.ImportProductsAsync(
                JsonSerializer.Serialize(payload), cancellationToken).ConfigureAwait(false);
            await ApplyAsync(sendable, response, LinkProductAsync, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task LinkProductAsync(long localId, long remoteId, CancellationToken cancellationToken)
    {
        var existing = (await _bridge.QueryAsync(
            "SELECT id FROM md_product WHERE remote_id = @remote AND id <> @id;",
            new Dictionary<string, object?> { ["remote"] = remoteId, ["id"] = localId }, cancellationToken).ConfigureAwait(false)).First?.GetInt64("id");
        if (existing is long into)
        {
            await MergeProductAsync(localId, into, cancellationToken).ConfigureAwait(false);
            return;
        }

        await _bridge.ExecuteAsync(
            "UPDATE md_product SET remote_id = @remote WHERE id = @id;",
            new Dictionary<string, object?> { ["remote"] = remoteId, ["id"] = localId }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Quick-layout entries are moved to the target product before the local one is soft-deleted,
    /// as one batch.
    /// </summary>
    private Task MergeProductAsync(long localId, long intoId, CancellationToken cancellationToken)
    {
        return _bridge.ExecuteBatchAsync(
        [
            new DbCommand("UPDATE zalmevex_quick_layout_item SET product_id = @into WHERE product_id = @id;",
                new Dictionary<string, object?> { ["into"] = intoId, ["id"] = localId }),
            new DbCommand("UPDATE md_product SET removed = 1 WHERE id = @id;",
                new Dictionary<string, object?> { ["id"] = localId }),
        ], cancellationToken);
    }

    private async Task RunUsersAsync(List<MigrationItem> items, CancellationToken cancellationToken)
    {
        // Users are never merged; both MatchTo and Retire just remove the local user, and
        // RetireUserAsync may refuse.
        foreach (var item in items.Where(i => i.Action is MigrationAction.MatchTo or MigrationAction.Retire))
        {
            if (await RetireUserAsync(item.LocalId, cancellationToken).ConfigureAwait(false))
            {
                item.Outcome = item.Action == MigrationAction.MatchTo ? "заменет со корисникот од Stratus" : "отстранет";
            }
            else
            {
                // The item keeps its action, but Failed keeps it out of every count except failed.
                item.Failed = true;
                item.Outcome = "последниот супервизор не се отстранува - без него никој не влегува во Администрација";
            }
        }

        var toSend = items.Where(i => i.Action == MigrationAction.SendAsNew).ToList();
        foreach (var batch in toSend.Chunk(BatchSize))
        {
            var payload = new List<object>();
            foreach (var item in batch)
            {
                var u = (await _bridge.QueryAsync(
                    "SELECT username, display_name, pin, is_supervisor, can_discount FROM md_user WHERE id = @id;",
                    new Dictionary<string, object?> { ["id"] = item.LocalId }, cancellationToken).ConfigureAwait(false)).First;

                payload.Add(new
                {
                    client_id = item.LocalId,
                    full_name = u?.GetString("display_name") is { Length: > 0 } disp ? disp : u?.GetString("username") ?? item.Title,
                    pin = u?.GetString("pin") ?? string.Empty,
                    is_supervisor = u?.GetBoolean("is_supervisor") ?? false,
                    can_discount = u?.GetBoolean("can_discount") ?? false,
                });
            }

            var response = await _client.ImportUsersAsync(
                JsonSerializer.Serialize(payload), cancellationToken).ConfigureAwait(false);
            await ApplyAsync(batch, response, LinkUserAsync, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task LinkUserAsync(long localId, long remoteId, CancellationToken cancellationToken)
    {
        var existing = (await _bridge.QueryAsync(
            "SELECT id FROM md_user WHERE remote_id = @remote AND id <> @id;",
            new Dictionary<string, object?> { ["remote"] = remoteId, ["id"] = localId }, cancellationToken).ConfigureAwait(false)).First?.GetInt64("id");
        // A user already linked elsewhere is retired rather than merged; the result of
        // RetireUserAsync is not checked, and remote_id is not written in either case.
        if (existing is not null)
        {
            await RetireUserAsync(localId, cancellationToken).ConfigureAwait(false);
            return;
        }

        await _bridge.ExecuteAsync(
            "UPDATE md_user SET remote_id = @remote WHERE id = @id;",
            new Dictionary<string, object?> { ["remote"] = remoteId, ["id"] = localId }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Отстранува корисник; враќа false ако тоа значи дека ќе остане без ниту еден супервизор.</summary>
    private async Task<bool> RetireUserAsync(long userId, CancellationToken cancellationToken)
    {
        // A single query returns this user's supervisor flag and the number of other active,
        // non-removed supervisors.
        var row = (await _bridge.QueryAsync(
            "SELECT is_supervisor,\n" +
            "       (SELECT COUNT(*) FROM md_user o\n" +
            "         WHERE o.id <> @id AND o.is_supervisor = 1 AND o.removed = 0 AND o.is_active = 1) AS others\n" +
            "  FROM md_user WHERE id = @id;",
            new Dictionary<string, object?> { ["id"] = userId }, cancellationToken).ConfigureAwait(false)).First;

        // Refuses only for a supervisor with no other: with two supervisors, retiring one sees
        // others = 1 and goes ahead. A missing user row skips the check, and the update then
        // changes nothing but still reports true.
        if (row is not null && row.GetBoolean("is_supervisor") && (row.GetInt64("others") ?? 0) == 0)
        {
            return false;
        }

        await _bridge.ExecuteAsync(
            "UPDATE md_user SET removed = 1 WHERE id = @id;",
            new Dictionary<string, object?> { ["id"] = userId }, cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>Ја преведува пораката на Stratus дека шифрата, името или ПИН-от веќе се користат.</summary>
    private static string Translate(string message)
    {
        // Only messages with this phrase are rewritten; a "code" prefix means the product code and
        // a "name" prefix means the username, and any other prefix is read as the PIN.
        if (message.Contains("is already used in Stratus", StringComparison.OrdinalIgnoreCase))
        {
            if (message.StartsWith("code", StringComparison.OrdinalIgnoreCase))
            {
                return "шифрата ја има веќе во Stratus - сменете ја шифрата или означете дека е истиот артикл";
            }
            if (message.StartsWith("name", StringComparison.OrdinalIgnoreCase))
            {
                return "името го има веќе во Stratus - сменете го или означете дека е истиот корисник";
            }
            return "ПИН-от го има веќе во Stratus - сменете го ПИН-от на корисникот";
        }

        // Any other message is passed through unchanged.
        return message;
    }

    private async Task ApplyAsync(
        IReadOnlyList<MigrationItem> batch,
        StratusUploadResponse? response,
        Func<long, long, CancellationToken, Task> link,
        CancellationToken cancellationToken)
    {
        // A null or unsuccessful response fails the whole chunk with the client's LastError, or a
        // fixed text when that is blank.
        if (response is null || !response.Success)
        {
            foreach (var item in batch)
            {
                item.Failed = true;
                item.Outcome = string.IsNullOrWhiteSpace(_client.LastError) ? "Stratus не одговори" : _client.LastError;
            }
            _log?.LogWarning("Catalogue migration: Stratus did not answer ({Error})", _client.LastError);
            return;
        }

        foreach (var item in batch)
        {
            // Results are found by ClientId, compared exactly to the invariant text of the local
            // id (42 gives "42"); the first such result is used.
            var result = response.Results.FirstOrDefault(r =>
                string.Equals(r.ClientId, item.LocalId.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal));
            // An item that the response does not mention is failed, not linked.
            if (result is null)
            {
                item.Failed = true;
                item.Outcome = "Stratus не го спомена";
                continue;
            }

            // Only an accepted result with a positive server id is linked; a "duplicate" status is
            // linked too but gets its own outcome text.
            if (result.IsAccepted && result.Id > 0)
            {
                await link(item.LocalId, result.Id, cancellationToken).ConfigureAwait(false);
                item.Outcome = result.Status == "duplicate" ? "веќе беше пратено" : "пратено во Stratus";
            }
            else
            {
                // A rejected result, or one with no usable id, fails the item; known messages are
                // translated first.
                item.Failed = true;
                item.Outcome = string.IsNullOrWhiteSpace(result.Message) ? "Stratus го одби" : Translate(result.Message);
            }
        }
    }
}
