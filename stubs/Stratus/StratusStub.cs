// Part of the Stratus stand-in (see Program.cs): the routes and what it holds. Not the real service.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalmeVex.Stubs.Stratus;

/// <summary>The stand-in's routes over one <see cref="StubState"/>.</summary>
public static class StratusStub
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var state = new StubState();

        app.MapPost("/api3/galrero/{call}", async (string call, HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            string F(string key) => form[key].ToString();
            lock (state)
            {
                if (call == "getToken")
                    return F("apiKey").Length == 0
                        ? Fail(1001, "no api key")
                        : Ok(new JsonObject { ["token"] = state.NewToken(), ["posNubmer"] = long.TryParse(F("posId"), out var pos) ? pos : 1, ["posName"] = "Каса 1" });
                if (!state.Tokens.Contains(F("token"))) return Fail(1005, "token expired");
                return state.Answer(call, F);
            }
        });

        // Public and activation calls: always refusing where a licence is asked for.
        app.MapPost("/api3/zalmevex2desk/licence", () => Ok(Refusal()));
        app.MapPost("/api3/galreropair/start", () => Json(new JsonObject { ["success"] = false, ["message"] = "Автоматското активирање не е достапно." }));
        app.MapPost("/api3/galreropair/poll", () => Ok(new JsonObject { ["state"] = "expired" }));
        app.MapPost("/api3/galreropair/cancel", () => Ok(new JsonObject()));
        app.MapPost("/api3/zalmevex2pub/telemetry", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            lock (state) state.Telemetry.Add(JsonNode.Parse(form["data"].ToString()) ?? new JsonObject());
            return Json(new JsonObject { ["ok"] = true, ["productLimit"] = null, ["billsBeforeNag"] = null });
        });
        app.MapGet("/api3/zalmevex2pub/latestUpdate", () => { lock (state) return Ok(state.Update()); });

        // Seeding and reading back.
        app.MapPost("/admin/{entity}", async (string entity, HttpRequest request) =>
        {
            var rows = (await JsonNode.ParseAsync(request.Body))!.AsArray();
            lock (state) foreach (var row in rows) state.Put(entity, row!.AsObject().DeepClone().AsObject());
            return Results.Ok();
        });
        app.MapPut("/admin/{name}", async (string name, HttpRequest request) =>
        {
            var value = await JsonNode.ParseAsync(request.Body);
            lock (state) state.Singles[name] = value!.AsObject();
            return Results.Ok();
        });
        app.MapGet("/admin/uploads/{entityType}", (string entityType) => { lock (state) return Json(new JsonArray([.. state.Uploads(entityType).Select(u => u.DeepClone())])); });
        app.MapGet("/admin/imports/{kind}", (string kind) => { lock (state) return Json(new JsonArray([.. state.Rows(kind).Select(r => r.DeepClone())])); });
        app.MapGet("/admin/telemetry", () => { lock (state) return Json(new JsonArray([.. state.Telemetry.Select(t => t.DeepClone())])); });
        return app;
    }

    internal static IResult Json(JsonObject body) => Results.Text(body.ToJsonString(), "application/json");

    internal static IResult Json(JsonArray body) => Results.Text(body.ToJsonString(), "application/json");

    internal static IResult Ok(JsonObject body)
    {
        body["success"] = true;
        body["errC"] = 0;
        return Json(body);
    }

    internal static IResult Fail(int code, string description) =>
        Json(new JsonObject { ["success"] = false, ["errC"] = code, ["errD"] = description });

    /// <summary>The one answer this stand-in gives to every licence question.</summary>
    internal static JsonObject Refusal() => new()
    {
        ["state"] = "notLicensed",
        ["message"] = "Оваа каса нема лиценца (замена за Stratus не издава лиценци).",
    };
}

/// <summary>What the stand-in holds. Every row carries the change number it was stored under, which is the cursor.</summary>
public sealed class StubState
{
    private static readonly Dictionary<string, string> VatRates = new() { ["A"] = "18", ["B"] = "5", ["V"] = "10", ["G"] = "0" };
    private readonly Dictionary<string, List<JsonObject>> _rows = [];
    private readonly Dictionary<(string Type, string ClientId), JsonObject> _uploads = [];
    private long _sequence;
    private long _nextId = 1000;

    public HashSet<string> Tokens { get; } = [];
    public Dictionary<string, JsonObject> Singles { get; } = [];
    public List<JsonNode> Telemetry { get; } = [];
    public Dictionary<string, string> QrPictures { get; } = [];

    public string NewToken()
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        Tokens.Add(token);
        return token;
    }

    public List<JsonObject> Rows(string entity) => _rows.TryGetValue(entity, out var rows) ? rows : _rows[entity] = [];

    public IEnumerable<JsonObject> Uploads(string entityType) =>
        _uploads.Where(u => u.Key.Type == entityType).Select(u => u.Value);

    /// <summary>Stores a row under its id (a new one when it has none), replacing an older row with that id.</summary>
    public JsonObject Put(string entity, JsonObject row)
    {
        var rows = Rows(entity);
        var key = entity == "stock" ? "productId" : "id";
        if (row[key] is null) row[key] = ++_nextId;
        rows.RemoveAll(r => r[key]!.ToJsonString() == row[key]!.ToJsonString());
        row["seq"] = ++_sequence;
        rows.Add(row);
        return row;
    }

    public JsonObject Update() => Singles.TryGetValue("update", out var update) ? (JsonObject)update.DeepClone() : new JsonObject { ["version"] = "" };

    public IResult Answer(string call, Func<string, string> form)
    {
        switch (call)
        {
            case "getConfig":
                return StratusStub.Ok(new JsonObject
                {
                    ["licenseeId"] = 1, ["warehouseId"] = 1, ["warehousePosId"] = long.TryParse(form("posId"), out var pos) ? pos : 1,
                    ["companyName"] = "Пробна фирма", ["edb"] = "4000000000000", ["vatPayer"] = true,
                    ["warehouseName"] = "Магацин 1", ["posName"] = "Каса 1", ["serverTime"] = Now(),
                    ["vatRates"] = new JsonArray(
                        Rate("А", "18.00", 1), Rate("Б", "5.00", 2), Rate("В", "10.00", 3), Rate("Г", "0.00", 4)),
                });
            case "getTime":
                return StratusStub.Ok(new JsonObject { ["serverTime"] = Now(), ["serverTimeUtc"] = DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) });
            case "getGroups": return Page("groups", "groups", form);
            case "getProducts": return Page("products", "products", form);
            case "getBarcodes": return Page("barcodes", "barcodes", form);
            case "getUsers": return Page("users", "users", form);
            case "getCustomers": return Page("customers", "customers", form);
            case "getPriceRules": return Page("priceRules", "rules", form);
            case "getButtonImages": return Page("buttonImages", "images", form);
            case "getStock":
                return StratusStub.Ok(new JsonObject { ["stock"] = Array(Rows("stock")) });
            case "offerPriceRules":
                var taken = Rows("priceRules").Count == 0;
                if (taken)
                    foreach (var rule in JsonNode.Parse(form("rules"))!.AsArray())
                    {
                        var row = rule!.AsObject().DeepClone().AsObject();
                        row["id"] = null;
                        Put("priceRules", row);
                    }
                return StratusStub.Ok(new JsonObject { ["taken"] = taken });
            case "getModifiers": return StratusStub.Ok(Single("modifiers", "groups", "combos"));
            case "getStations": return StratusStub.Ok(Single("stations", "stations", "routes"));
            case "getInvoiceHeader":
                return Singles.TryGetValue("invoiceHeader", out var header)
                    ? StratusStub.Ok(new JsonObject { ["docTypeFound"] = true }.Merge(header))
                    : StratusStub.Ok(new JsonObject { ["docTypeFound"] = false });
            case "getGuestPictures":
                return StratusStub.Ok(new JsonObject { ["pictures"] = new JsonArray([.. Rows("guestPictures").Select(p => new JsonObject { ["id"] = p["id"]!.DeepClone(), ["hash"] = p["hash"]!.DeepClone() })]) });
            case "getGuestPicture":
                return StratusStub.Ok(new JsonObject { ["pictures"] = Array(Rows("guestPictures").Where(p => p["id"]!.ToString() == form("id"))) });
            case "getButtonImageData":
                var ids = form("ids").Split(',');
                return StratusStub.Ok(new JsonObject { ["images"] = Array(Rows("buttonImages").Where(i => ids.Contains(i["id"]!.ToString()))) });
            case "getFloorPlan":
                var plan = Uploads("FloorPlan").LastOrDefault();
                return StratusStub.Ok(plan is null ? new JsonObject { ["version"] = 0 } : new JsonObject
                {
                    ["version"] = plan["version"]?.DeepClone() ?? 1, ["savedAt"] = plan["savedAt"]?.DeepClone(), ["payload"] = plan["payload"]?.DeepClone(),
                });
            case "getFloorImage":
                var image = Uploads("FloorImage").LastOrDefault(i => i["name"]?.ToString() == form("name"));
                return image is null ? StratusStub.Fail(404, "no such picture") : StratusStub.Ok(new JsonObject { ["content"] = image["content"]!.DeepClone() });
            case "putQrMenu":
                Singles["qrMenu"] = new JsonObject { ["hash"] = form("hash"), ["menu"] = form("menu") };
                var wanted = JsonNode.Parse(form("menu"))?["products"]?.AsArray().Select(p => p?["picture"]?.ToString() ?? string.Empty) ?? [];
                return StratusStub.Ok(new JsonObject { ["missing"] = new JsonArray([.. wanted.Where(p => p.Length > 0 && !QrPictures.ContainsKey(p)).Distinct().Select(p => (JsonNode)p)]) });
            case "putQrPicture":
                QrPictures[form("sha1")] = form("content");
                return StratusStub.Ok(new JsonObject());
            case "getQrOrders": return StratusStub.Ok(new JsonObject { ["orders"] = Array(Rows("qrOrders")) });
            case "setPhoneAddress":
            case "requestPhoneCertificate":
            case "getPhoneCertificate":
                // This stand-in names no phone hosts and signs nothing: the phones keep the self-signed certificate.
                return StratusStub.Ok(new JsonObject { ["name"] = "", ["certState"] = "failed", ["certError"] = "Замената за Stratus не издава сертификати." });
            case "getLicence":
            case "getPlanLease":
                return StratusStub.Ok(StratusStub.Refusal());
            case "getLatestUpdate": return StratusStub.Ok(Update());
            case "importGroups": return Import("groups", form, Group);
            case "importProducts": return Import("products", form, Product);
            case "importUsers": return Import("users", form, User);
            case "upload": return Upload(form("entityType"), form("items"));
            case "getBackups":
                return StratusStub.Ok(new JsonObject { ["backups"] = new JsonArray([.. Rows("backups").Select(b => new JsonObject { ["posName"] = b["posName"]?.DeepClone(), ["posId"] = b["posId"]?.DeepClone(), ["name"] = b["name"]?.DeepClone(), ["size"] = b["size"]?.DeepClone() })]) });
            case "putBackup":
                // Kept by till and file name: the same copy sent twice is one copy.
                Put("backups", new JsonObject
                {
                    ["id"] = form("posId") + "/" + form("name"), ["posName"] = "Каса " + form("posId"),
                    ["posId"] = long.TryParse(form("posId"), out var sender) ? sender : 1, ["name"] = form("name"),
                    ["size"] = Convert.FromBase64String(form("content")).Length, ["content"] = form("content"),
                });
                return StratusStub.Ok(new JsonObject());
            case "getBackup":
                var backup = Rows("backups").FirstOrDefault(b => b["name"]?.ToString() == form("name") && b["posId"]?.ToString() == form("backupPosId"));
                return backup is null ? StratusStub.Fail(404, "no such backup") : StratusStub.Ok(new JsonObject { ["content"] = backup["content"]?.DeepClone() });
            default:
                return StratusStub.Fail(1009, "no handler for " + call);
        }
    }

    private static string Now() => DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);

    private static JsonObject Rate(string group, string rate, int fiscalByte) => new() { ["groupCode"] = group, ["rate"] = rate, ["fiscalByte"] = fiscalByte };

    private static JsonArray Array(IEnumerable<JsonObject> rows) => new([.. rows.Select(r => r.DeepClone())]);

    private JsonObject Single(string name, params string[] lists)
    {
        var body = Singles.TryGetValue(name, out var held) ? (JsonObject)held.DeepClone() : new JsonObject();
        foreach (var list in lists) body[list] ??= new JsonArray();
        return body;
    }

    /// <summary>Rows changed after the cursor, oldest change first.</summary>
    private IResult Page(string entity, string list, Func<string, string> form)
    {
        long.TryParse(form("cursor"), out var after);
        var limit = int.TryParse(form("limit"), out var l) && l > 0 ? l : 500;
        var changed = Rows(entity).Where(r => (long)r["seq"]! > after).OrderBy(r => (long)r["seq"]!).ToList();
        var page = changed.Take(limit).ToList();
        return StratusStub.Ok(new JsonObject
        {
            [list] = Array(page),
            ["hasMore"] = changed.Count > page.Count,
            ["nextCursor"] = (page.Count > 0 ? (long)page[^1]["seq"]! : after).ToString(CultureInfo.InvariantCulture),
        });
    }

    /// <summary>Stores what the till sent by its client id; the same item twice is a duplicate.</summary>
    private IResult Upload(string entityType, string items)
    {
        var results = new JsonArray();
        foreach (var item in JsonNode.Parse(items)!.AsArray())
        {
            var clientId = item!["clientId"]?.ToString() ?? string.Empty;
            var known = _uploads.TryGetValue((entityType, clientId), out var held);
            var stored = item.AsObject().DeepClone().AsObject();
            stored["serverId"] = known ? held!["serverId"]!.DeepClone() : ++_nextId;
            _uploads[(entityType, clientId)] = stored;
            results.Add(new JsonObject { ["clientId"] = clientId, ["status"] = known ? "duplicate" : "accepted", ["id"] = stored["serverId"]!.DeepClone() });
        }
        return StratusStub.Ok(new JsonObject { ["results"] = results });
    }

    /// <summary>Takes the till's own objects in; once accepted they are rows like any other.</summary>
    private IResult Import(string entity, Func<string, string> form, Func<JsonObject, (JsonObject? Row, string Refusal)> map)
    {
        var results = new JsonArray();
        var pos = form("posId");
        foreach (var item in JsonNode.Parse(form("items"))!.AsArray())
        {
            var clientId = item!["client_id"]!.ToString();
            var earlier = Rows(entity).FirstOrDefault(r => r["from"]?.ToString() == pos + "/" + clientId);
            if (earlier is not null)
            {
                results.Add(new JsonObject { ["clientId"] = clientId, ["status"] = "duplicate", ["id"] = earlier["id"]!.DeepClone() });
                continue;
            }
            var (row, refusal) = map(item.AsObject());
            if (row is null)
            {
                results.Add(new JsonObject { ["clientId"] = clientId, ["status"] = "rejected", ["message"] = refusal });
                continue;
            }
            row["from"] = pos + "/" + clientId;
            row = Put(entity, row);
            results.Add(new JsonObject { ["clientId"] = clientId, ["status"] = "accepted", ["id"] = row["id"]!.DeepClone() });
        }
        return StratusStub.Ok(new JsonObject { ["results"] = results });
    }

    private (JsonObject?, string) Group(JsonObject item)
    {
        var id = ++_nextId;
        return (new JsonObject
        {
            ["id"] = id, ["code"] = id.ToString(CultureInfo.InvariantCulture), ["name"] = item["name"]?.DeepClone(),
            ["shortName"] = item["short_name"]?.DeepClone(), ["color"] = item["color"]?.DeepClone(), ["showInSale"] = true,
        }, string.Empty);
    }

    private (JsonObject?, string) Product(JsonObject item)
    {
        var code = item["code"]?.ToString() ?? string.Empty;
        if (code.Length > 0 && Rows("products").Any(p => p["code"]?.ToString() == code))
            return (null, $"code {code} is already used in Stratus");
        var group = Rows("groups").FirstOrDefault(g => g["id"]!.ToString() == item["group_server_id"]?.ToString());
        var id = ++_nextId;
        foreach (var barcode in item["barcodes"]?.AsArray() ?? [])
            Put("barcodes", new JsonObject { ["productId"] = id, ["barcode"] = barcode!.DeepClone() });
        return (new JsonObject
        {
            ["id"] = id, ["code"] = code, ["name"] = item["name"]?.DeepClone(), ["shortName"] = item["short_name"]?.DeepClone(),
            ["groupCode"] = group?["code"]?.DeepClone() ?? string.Empty, ["uom"] = item["uom"]?.DeepClone(),
            ["priceWVat"] = item["price_with_vat"]?.DeepClone(),
            ["vat"] = VatRates.GetValueOrDefault(item["vat_group"]?.ToString() ?? "A", "18"),
            ["madeInMK"] = item["made_in_mk"]?.DeepClone(), ["buttonColor"] = item["button_color"]?.DeepClone(),
        }, string.Empty);
    }

    private (JsonObject?, string) User(JsonObject item)
    {
        var pin = item["pin"]?.ToString() ?? string.Empty;
        if (pin.Length > 0 && Rows("users").Any(u => u["pin"]?.ToString() == pin))
            return (null, "pin is already used in Stratus");
        return (new JsonObject
        {
            ["username"] = item["full_name"]?.DeepClone(), ["displayName"] = item["full_name"]?.DeepClone(), ["pin"] = pin,
            ["supervisor"] = item["is_supervisor"]?.DeepClone(), ["canDiscount"] = item["can_discount"]?.DeepClone(), ["active"] = true,
        }, string.Empty);
    }
}

internal static class JsonObjectExtensions
{
    public static JsonObject Merge(this JsonObject target, JsonObject source)
    {
        foreach (var (key, value) in source) target[key] = value?.DeepClone();
        return target;
    }
}
