/*
 * Exposes the HTTP routes a till uses against this host. Pairing and ping are open; every other
 * route runs through Guarded, which resolves the calling device from the token header, stores it
 * in HttpContext.Items, parses the JSON body and serialises the handler's JsonObject with
 * DbWire.Json options. Handlers therefore depend on Guarded having run first, because they read
 * the device back from Items. Database routes forward to IDbBridge, lock routes go to TableLocks,
 * and the pulse route reports the counters held by TillPulseState.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Features;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Web.Till;

/// <summary>
/// The routes a paired till works through against this host: database queries and
/// batches, table locks and the floor/kitchen change signals.
///
/// Apart from the pairing handshake and the ping, every route refuses anyone who
/// isn't holding a pairing token.
/// </summary>
public static class TillEndpoints
{
    /// <summary>
    /// Name of the request header that carries the pairing token; Guarded reads it on every
    /// protected call.
    /// </summary>
    public const string TokenHeader = "X-Till-Token";
    /// <summary>
    /// Key under which Guarded stores the recognised device in HttpContext.Items; handlers cast it
    /// back from there.
    /// </summary>
    private const string Item = "norrabex_till";

    /// <summary>
    /// Maps every till route onto <paramref name="app"/>.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // The handshake has no token to check: there is none until it succeeds. The code
        // typed in is the whole of the access control here.
        app.MapPost("/till/pair", async (HttpContext context, PhonePairing pairing) =>
        {
            IFormCollection form = await context.Request.ReadFormAsync(context.RequestAborted).ConfigureAwait(false);
            // A missing "code" field becomes an empty string, which then fails the kind check
            // below.
            string code = form["code"].ToString().Trim();
            // Only a code issued for a till can pair a till.
            if (pairing.KindOfTillCode(code) != DeviceKind.Till)
            {
                return Results.Json(new { error = "Кодот не важи или истече. Побарајте нов на главната каса." }, statusCode: StatusCodes.Status403Forbidden);
            }

            (PhoneDevice Device, string Token)? paired = await pairing.CompleteAsync(code, form["name"].ToString(), context.RequestAborted, false).ConfigureAwait(false);
            // A null result means pairing was not completed even though the code was a till code.
            if (paired is null)
            {
                return Results.Json(new { error = "Главната каса не прими уште една каса (лиценца или код)." }, statusCode: StatusCodes.Status403Forbidden);
            }

            // Host info is optional here; without it the reply carries an empty host name and
            // schema version 0.
            TillHostInfo? host = context.RequestServices.GetService<TillHostInfo>();
            return Results.Json(new
            {
                token = paired.Value.Token,
                deviceId = paired.Value.Device.Id,
                name = paired.Value.Device.Name,
                hostName = host?.Name ?? string.Empty,
                schemaVersion = host?.SchemaVersion ?? 0,
            });
        });

        // Unauthenticated on purpose: the same probe runs before pairing.
        app.MapGet("/till/ping", (HttpContext context) =>
        {
            TillHostInfo? host = context.RequestServices.GetService<TillHostInfo>();
            // Without host info, terminalId is sent as null.
            return Results.Json(new { host = host?.Name ?? string.Empty, schemaVersion = host?.SchemaVersion ?? 0, terminalId = host?.TerminalId });
        });

        app.MapPost("/till/query", Guarded(async (context, body) =>
        {
            IDbBridge bridge = context.RequestServices.GetRequiredService<IDbBridge>();
            // The SQL text and its encoded parameters pass straight to the bridge; a missing "sql"
            // field throws rather than producing a reply shape.
            DbResult result = await bridge.QueryAsync(
                body["sql"]!.GetValue<string>(),
                DbWire.DecodeParameters(body["p"]),
                context.RequestAborted).ConfigureAwait(false);
            return new JsonObject { ["rows"] = DbWire.EncodeRows(result) };
        }));

        app.MapPost("/till/execute", Guarded(async (context, body) =>
        {
            IDbBridge bridge = context.RequestServices.GetRequiredService<IDbBridge>();
            int affected = await bridge.ExecuteAsync(
                body["sql"]!.GetValue<string>(),
                DbWire.DecodeParameters(body["p"]),
                context.RequestAborted).ConfigureAwait(false);
            return new JsonObject { ["affected"] = affected };
        }));

        app.MapPost("/till/batch", Guarded(async (context, body) =>
        {
            IDbBridge bridge = context.RequestServices.GetRequiredService<IDbBridge>();
            // Commands are decoded in array order; a missing or non-array "commands" field throws
            // before the bridge is called.
            List<DbCommand> commands = ((JsonArray)body["commands"]!)
                .Select(c => DbWire.DecodeCommand(c!))
                .ToList();
            try
            {
                IReadOnlyList<DbCommandResult> results = await bridge
                    .ExecuteBatchAsync(commands, context.RequestAborted).ConfigureAwait(false);
                JsonArray outcomes = new();
                // Outcomes are written in the order the bridge returns its results.
                foreach (DbCommandResult result in results)
                {
                    outcomes.Add(new JsonObject
                    {
                        ["affected"] = result.AffectedRows,
                        ["rows"] = result.Rows is null ? null : DbWire.EncodeRows(result.Rows),
                    });
                }

                return new JsonObject { ["results"] = outcomes };
            }
            catch (DbConflictException conflict)
            {
                // A conflict replaces the whole batch reply with a 200 body holding a "conflict"
                // message instead of "results".
                return new JsonObject { ["conflict"] = conflict.Message };
            }
        }));

        app.MapPost("/till/pulse", Guarded((context, body) =>
        {
            // Set by Guarded, so it is present whenever this handler runs.
            PhoneDevice device = (PhoneDevice)context.Items[Item]!;
            TableLocks locks = context.RequestServices.GetRequiredService<TableLocks>();
            TillPulseState state = context.RequestServices.GetRequiredService<TillPulseState>();

            // The tables this till has open, so the host keeps their locks alive.
            if (body["holds"] is JsonArray holds)
            {
                foreach (JsonNode? held in holds)
                {
                    // Entries that do not parse as a GUID are skipped.
                    if (Guid.TryParse(held?.GetValue<string>(), out Guid table))
                    {
                        // Uses the same "till:…" id as take and release, so only locks matching
                        // this till's id are refreshed.
                        locks.Touch(table, DeviceId(device));
                    }
                }
            }

            JsonArray all = new();
            // The reply lists every current lock, including those held by other tills.
            foreach ((Guid table, TableLockHolder holder) in locks.Snapshot())
            {
                all.Add(new JsonObject
                {
                    ["table"] = table,
                    ["device"] = holder.Device,
                    ["deviceName"] = holder.DeviceName,
                    ["userId"] = holder.UserId,
                    ["userName"] = holder.UserName,
                    ["since"] = holder.Since,
                });
            }

            // The same response carries both counters and the lock list, so one poll covers floor,
            // kitchen and locks.
            return Task.FromResult<JsonObject>(new JsonObject
            {
                ["floor"] = state.FloorVersion,
                ["kitchen"] = state.KitchenVersion,
                ["locks"] = all,
            });
        }));

        app.MapPost("/till/locks/take", Guarded((context, body) =>
        {
            PhoneDevice device = (PhoneDevice)context.Items[Item]!;
            TableLocks locks = context.RequestServices.GetRequiredService<TableLocks>();
            // A missing or malformed table id throws here instead of reaching TryTake.
            Guid table = Guid.Parse(body["table"]!.GetValue<string>());

            // The answer is data, not an error: the holder comes back as an object,
            // or as null when there is none to report.
            TableLockHolder? taken = locks.TryTake(
                table,
                DeviceId(device),
                device.Name,
                body["userId"]!.GetValue<long>(),
                body["userName"]!.GetValue<string>());
            // The "holder" key is always present and is null when TryTake returns none.
            return Task.FromResult<JsonObject>(new JsonObject
            {
                ["holder"] = taken is null ? null : new JsonObject
                {
                    ["device"] = taken.Device,
                    ["deviceName"] = taken.DeviceName,
                    ["userId"] = taken.UserId,
                    ["userName"] = taken.UserName,
                    ["since"] = taken.Since,
                },
            });
        }));

        app.MapPost("/till/locks/release", Guarded((context, body) =>
        {
            PhoneDevice device = (PhoneDevice)context.Items[Item]!;
            TableLocks locks = context.RequestServices.GetRequiredService<TableLocks>();
            JsonNode? table = body["table"];
            // A missing "table" key, or one set to JSON null, releases every lock this device
            // holds.
            if (table is null)
            {
                locks.ReleaseAll(DeviceId(device));
            }
            else
            {
                locks.Release(Guid.Parse(table.GetValue<string>()), DeviceId(device));
            }

            // An empty object still goes through Guarded's serialisation, so the till always
            // receives a JSON object.
            return Task.FromResult<JsonObject>(new JsonObject());
        }));

        // "The floor changed" is the one poke every open till can hear, so the first
        // till to notice a write raises it and the version bump does the rest.
        app.MapPost("/till/floor/raise", Guarded((context, _) =>
        {
            // Only raises the signal; tills learn of the change through the floor number in their
            // next pulse.
            context.RequestServices.GetRequiredService<FloorSignal>().RaiseLocal();
            return Task.FromResult<JsonObject>(new JsonObject());
        }));

        app.MapPost("/till/kitchen/raise", Guarded(async (context, _) =>
        {
            // The kitchen board is optional; without one the route succeeds and does nothing.
            KitchenBoard? board = context.RequestServices.GetService<KitchenBoard>();
            if (board is not null)
            {
                await board.ReloadScreensAsync(context.RequestAborted).ConfigureAwait(false);
            }

            return new JsonObject();
        }));
    }

    /// <summary>
    /// Formats the id without hyphens, for example "till:" followed by 32 hex digits. Every lock
    /// call uses this same string, so locks taken by a till can be matched when it touches or
    /// releases them.
    /// </summary>
    public static string DeviceId(PhoneDevice device) => $"till:{device.Id:N}";

    /// <summary>
    /// Wraps a handler with token recognition, body parsing and response serialisation, turning the
    /// handler's JsonObject into a text response.
    /// </summary>
    private static Func<HttpContext, Task<IResult>> Guarded(Func<HttpContext, JsonObject, Task<JsonObject>> handle)
    {
        return async context =>
        {
            PhonePairing pairing = context.RequestServices.GetRequiredService<PhonePairing>();
            // A missing header is passed on as an empty string.
            PhoneDevice? device = await pairing.RecogniseAsync(context.Request.Headers[TokenHeader].ToString(), context.RequestAborted).ConfigureAwait(false);

            // A recognised device that is not a till is refused the same way as an unknown token.
            if (device is null || !device.IsTill)
            {
                return Results.Json(new { error = "Касата не е поврзана со главната. Поврзете ја повторно." }, statusCode: StatusCodes.Status403Forbidden);
            }

            // Must be stored before the handler runs, because the handlers read the device from
            // here.
            context.Items[Item] = device;

            JsonObject body;
            try
            {
                // Valid JSON that is not an object, such as an array or null, is replaced by an
                // empty object. An empty body raises JsonException.
                body = await JsonNode.ParseAsync(context.Request.Body, cancellationToken: context.RequestAborted).ConfigureAwait(false) as JsonObject ?? new JsonObject();
            }
            catch (JsonException)
            {
                // Malformed JSON is answered with 400 before any handler runs.
                return Results.Json(new { error = "bad json" }, statusCode: StatusCodes.Status400BadRequest);
            }

            try
            {
                JsonObject result = await handle(context, body).ConfigureAwait(false);
                // Written as text so that the DbWire.Json serializer options shape the output.
                return Results.Text(result.ToJsonString(DbWire.Json), "application/json; charset=utf-8");
            }
            catch (InvalidOperationException refused)
            {
                // A service method declining: 200 with {refused: msg}, because to the till
                // a refusal is data to show as a message, not a transport failure.
                string reason = new JsonObject { ["refused"] = refused.Message }.ToJsonString(DbWire.Json);
                // Sent with the default 200 status.
                return Results.Text(reason, "application/json; charset=utf-8");
            }
        };
    }
}
