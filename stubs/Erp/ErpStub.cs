// Stand-in for the outside ERP server that the till's 006_ZalmeVexErp (ErpClient, ErpDoorbell) talks to. It is not
// the ERP: a small ASP.NET minimal API on loopback that keeps the master data an admin puts into it, returns it page
// by page, stores what the till posts and rings the doorbell WebSocket after every admin edit.
//
//   API (key in "Authorization: Bearer KEY" or "X-Api-Key: KEY", compared without dashes, spaces or case):
//     GET  /zalmevex/v1/info
//     GET  /zalmevex/v1/{groups|products|barcodes|users|customers|priceRules}?cursor=&limit=  -> {items, next, more}
//     GET  /zalmevex/v1/modifiers                                                           -> {groups, combos}
//     POST /zalmevex/v1/{customers|documents|closures}  {"<list>": [items]}  -> {results: [{client_id, status, id, message, invoice}]}
//     WS   /zalmevex/v1/doorbell   ping -> pong; {"type":"sync","what":"<list>"} after an admin edit
//   Admin (no key, loopback only):
//     PUT  /admin/{list}       JSON array of rows, upserted by id (barcodes by barcode); rings the doorbell
//     PUT  /admin/modifiers    {groups, combos}; rings the doorbell
//     GET  /admin/posted/{customers|documents|closures}   what the till posted
//   Settings (command line): --urls (default http://127.0.0.1:5080), --Key (default ABCD-EFGH-JKMN),
//     --Data FILE (keep the store in a JSON file across restarts; in memory when absent).
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalmeVex.Stubs.Erp;

public static class ErpStub
{
    /// <summary>The lists the till pulls page by page, and the key each row is stored under.</summary>
    private static readonly Dictionary<string, string> Lists = new(StringComparer.Ordinal)
    {
        ["groups"] = "id", ["products"] = "id", ["barcodes"] = "barcode", ["users"] = "id",
        ["customers"] = "id", ["priceRules"] = "id",
    };

    private static readonly string[] Posts = ["customers", "documents", "closures"];

    /// <summary>Builds the stand-in; the caller runs or starts it.</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
        {
            builder.WebHost.UseUrls("http://127.0.0.1:5080");
        }

        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var key = Normalize(app.Configuration["Key"] ?? "ABCD-EFGH-JKMN");
        var store = new Store(app.Configuration["Data"]);
        var bell = new Bell();
        app.UseWebSockets();

        // The ERP's API answers only to the till's key.
        app.Use(async (context, next) =>
        {
            if (context.Request.Path.StartsWithSegments("/zalmevex/v1"))
            {
                var auth = context.Request.Headers.Authorization.ToString();
                var given = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                    ? auth[7..]
                    : context.Request.Headers["X-Api-Key"].ToString();
                if (Normalize(given) != key)
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    await context.Response.WriteAsJsonAsync(new { message = "unknown key" });
                    return;
                }
            }

            await next(context);
        });

        app.MapGet("/zalmevex/v1/info", (HttpRequest request) => Results.Json(new
        {
            protocol = "1.2",
            erp = new { name = "ERP stand-in", version = "1" },
            company = new { name = app.Configuration["Company"] ?? "Test company", edb = "4030000000000", vatPayer = true },
            shop = new { id = "1", name = "Shop 1" },
            till = new { name = request.Headers["X-ZalmeVex-Till"].ToString() },
            capabilities = new[] { "customers", "closures", "priceRules", "modifiers", "stock" },
            serverTime = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"),
        }));

        app.MapGet("/zalmevex/v1/modifiers", () => Results.Text(store.Modifiers(), "application/json"));

        app.MapGet("/zalmevex/v1/{list}", (string list, string? cursor, int? limit) =>
        {
            if (!Lists.ContainsKey(list)) return Results.NotFound(new { message = "no such list" });
            if (!long.TryParse(string.IsNullOrEmpty(cursor) ? "0" : cursor, out var after))
                return Results.BadRequest(new { message = "bad cursor" });
            return Results.Text(store.Page(list, after, Math.Clamp(limit ?? 500, 1, 1000)), "application/json");
        });

        app.MapPost("/zalmevex/v1/{list}", async (string list, HttpRequest request) =>
        {
            if (!Posts.Contains(list)) return Results.NotFound(new { message = "no such list" });
            JsonArray? items;
            try
            {
                items = (await JsonNode.ParseAsync(request.Body))?[list] as JsonArray;
            }
            catch (JsonException)
            {
                items = null;
            }

            return items is null
                ? Results.BadRequest(new { message = $"expected {{\"{list}\": [...]}}" })
                : Results.Text(store.Post(list, items), "application/json");
        });

        app.Map("/zalmevex/v1/doorbell", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await bell.ListenAsync(socket, context.RequestAborted);
        });

        app.MapPut("/admin/modifiers", async (HttpRequest request) =>
        {
            store.SetModifiers(await JsonNode.ParseAsync(request.Body) as JsonObject ?? []);
            await bell.RingAsync("modifiers");
            return Results.Ok();
        });

        app.MapPut("/admin/{list}", async (string list, HttpRequest request) =>
        {
            if (!Lists.TryGetValue(list, out var idField)) return Results.NotFound(new { message = "no such list" });
            if (await JsonNode.ParseAsync(request.Body) is not JsonArray rows) return Results.BadRequest(new { message = "expected an array" });
            store.Upsert(list, idField, rows.OfType<JsonObject>());
            await bell.RingAsync(list);
            return Results.Ok();
        });

        app.MapGet("/admin/posted/{list}", (string list) => Results.Text(store.Posted(list), "application/json"));

        return app;
    }

    private static string Normalize(string key)
        => new(key.Where(c => c != ' ' && c != '-').Select(char.ToUpperInvariant).ToArray());

    /// <summary>The ERP's rows: each list keyed by id with the change number that last touched the row.</summary>
    private sealed class Store
    {
        private readonly object _gate = new();
        private readonly string? _file;
        private JsonObject _data;

        public Store(string? file)
        {
            _file = file;
            _data = file is not null && File.Exists(file)
                ? JsonNode.Parse(File.ReadAllText(file)) as JsonObject ?? []
                : [];
        }

        private long NextSeq()
        {
            var seq = ((long?)_data["seq"] ?? 0) + 1;
            _data["seq"] = seq;
            return seq;
        }

        private JsonObject Section(string name) => _data[name] as JsonObject ?? (JsonObject)(_data[name] = new JsonObject());

        /// <summary>Rows changed after the cursor, oldest change first; the cursor is the last change number sent.</summary>
        public string Page(string list, long after, int limit)
        {
            lock (_gate)
            {
                var changed = Section("lists:" + list)
                    .Select(pair => pair.Value!.AsObject())
                    .Where(row => (long)row["seq"]! > after)
                    .OrderBy(row => (long)row["seq"]!)
                    .ToList();
                var items = changed.Take(limit).ToList();
                return new JsonObject
                {
                    ["items"] = new JsonArray(items.Select(row => row["row"]!.DeepClone()).ToArray()),
                    ["next"] = (items.Count > 0 ? (long)items[^1]["seq"]! : after).ToString(),
                    ["more"] = changed.Count > items.Count,
                }.ToJsonString();
            }
        }

        public void Upsert(string list, string idField, IEnumerable<JsonObject> rows)
        {
            lock (_gate)
            {
                var section = Section("lists:" + list);
                foreach (var row in rows)
                {
                    var id = row[idField]?.ToString();
                    if (string.IsNullOrWhiteSpace(id)) continue;
                    section[id] = new JsonObject { ["seq"] = NextSeq(), ["row"] = row.DeepClone() };
                }

                Save();
            }
        }

        public string Modifiers()
        {
            lock (_gate) return (_data["modifiers"] ?? new JsonObject { ["groups"] = new JsonArray(), ["combos"] = new JsonArray() }).ToJsonString();
        }

        public void SetModifiers(JsonObject set)
        {
            lock (_gate)
            {
                _data["modifiers"] = set;
                Save();
            }
        }

        /// <summary>
        /// Stores each item under the till's id and answers once per item: accepted with a new id, duplicate with
        /// the first answer's id for an item seen before, rejected for an item without an id or a document without
        /// lines. A posted customer joins the customers list.
        /// </summary>
        public string Post(string list, JsonArray items)
        {
            lock (_gate)
            {
                var posted = Section("posted:" + list);
                var results = new JsonArray();
                foreach (var item in items)
                {
                    var clientId = (item as JsonObject)?["id"]?.ToString() ?? string.Empty;
                    var refusal = item is not JsonObject ? "not an object"
                        : clientId.Length == 0 ? "id is missing"
                        : list == "documents" && item["lines"] is not JsonArray { Count: > 0 } ? "a document needs lines"
                        : null;
                    if (refusal is not null)
                    {
                        results.Add(new JsonObject { ["client_id"] = clientId, ["status"] = "rejected", ["message"] = refusal });
                        continue;
                    }

                    if (posted[clientId] is JsonObject earlier)
                    {
                        var again = earlier["result"]!.DeepClone().AsObject();
                        again["status"] = "duplicate";
                        results.Add(again);
                        continue;
                    }

                    var seq = NextSeq();
                    var id = list[..1].ToUpperInvariant() + seq;
                    var result = new JsonObject { ["client_id"] = clientId, ["status"] = "accepted", ["id"] = id };
                    if (list == "documents" && (string?)item["type"] == "invoice")
                    {
                        result["invoice"] = new JsonObject { ["number"] = $"F-{seq:D5}", ["pdfUrl"] = null };
                    }

                    posted[clientId] = new JsonObject { ["item"] = item.DeepClone(), ["result"] = result.DeepClone() };
                    if (list == "customers")
                    {
                        var customer = item.DeepClone().AsObject();
                        customer["id"] = id;
                        customer["active"] = true;
                        Section("lists:customers")[id] = new JsonObject { ["seq"] = NextSeq(), ["row"] = customer };
                    }

                    results.Add(result);
                }

                Save();
                return new JsonObject { ["results"] = results }.ToJsonString();
            }
        }

        public string Posted(string list)
        {
            lock (_gate)
                return new JsonArray(Section("posted:" + list).Select(pair => pair.Value!["item"]!.DeepClone()).ToArray()).ToJsonString();
        }

        private void Save()
        {
            if (_file is not null) File.WriteAllText(_file, _data.ToJsonString());
        }
    }

    /// <summary>The tills listening on the doorbell; one send at a time per socket.</summary>
    private sealed class Bell
    {
        private readonly ConcurrentDictionary<WebSocket, SemaphoreSlim> _sockets = new();

        public async Task ListenAsync(WebSocket socket, CancellationToken cancellationToken)
        {
            var gate = new SemaphoreSlim(1, 1);
            _sockets[socket] = gate;
            var buffer = new byte[8192];
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    var message = new StringBuilder();
                    WebSocketReceiveResult received;
                    do
                    {
                        received = await socket.ReceiveAsync(buffer, cancellationToken);
                        if (received.MessageType == WebSocketMessageType.Close)
                        {
                            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, cancellationToken);
                            return;
                        }

                        message.Append(Encoding.UTF8.GetString(buffer, 0, received.Count));
                    }
                    while (!received.EndOfMessage);

                    if (message.ToString().Contains("\"ping\"", StringComparison.Ordinal))
                    {
                        await SendAsync(socket, gate, "{\"type\":\"pong\"}");
                    }
                }
            }
            catch (Exception exception) when (exception is WebSocketException or OperationCanceledException)
            {
                // The till went away.
            }
            finally
            {
                _sockets.TryRemove(socket, out _);
            }
        }

        public async Task RingAsync(string what)
        {
            var text = JsonSerializer.Serialize(new { type = "sync", what });
            foreach (var (socket, gate) in _sockets)
            {
                try
                {
                    await SendAsync(socket, gate, text);
                }
                catch (WebSocketException)
                {
                    _sockets.TryRemove(socket, out _);
                }
            }
        }

        private static async Task SendAsync(WebSocket socket, SemaphoreSlim gate, string text)
        {
            await gate.WaitAsync();
            try
            {
                await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                gate.Release();
            }
        }
    }
}
