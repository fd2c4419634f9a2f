/*
 * Carries a second till's database calls to the master till as JSON posts. Each public call builds
 * a body and hands it to PostAsync, which sends it with the pairing token header set in the
 * constructor. PostAsync turns network failures, 5xx answers, unparseable bodies and "refused"
 * fields into exceptions; otherwise the caller reads its fields through DbWire. One HttpClient
 * serves every call and is freed in Dispose. Table lock take and release go the same way.
 */
using System.Net.Http.Headers;
using Microsoft.Extensions.DependencyInjection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;
using ZalmeVex.Web.Till;

namespace ZalmeVex.Till;

/// <summary>
/// The database of a second till: every statement goes to the master till's /till/query,
/// /till/execute and /till/batch over <see cref="DbWire"/>, with the pairing token. A master that
/// cannot be reached gives <see cref="MasterUnreachableException"/>, a refusal
/// <see cref="InvalidOperationException"/>, a lost race <see cref="DbConflictException"/>.
/// </summary>
public sealed class MasterBridge : IDbBridge, IDisposable
{
    private readonly HttpClient _http;

    public MasterBridge(ClientConfig client, HttpMessageHandler? handler = null)
    {
        ArgumentNullException.ThrowIfNull(client);
        // Each request may take at most 15 seconds; a timeout arrives as TaskCanceledException,
        // which PostAsync reports as MasterUnreachableException. A handler passed in replaces the
        // pinned one entirely.
        _http = new HttpClient(handler ?? Handler(client.Thumbprint)) { BaseAddress = client.Master, Timeout = TimeSpan.FromSeconds(15) };
        _http.DefaultRequestHeaders.Add(TillEndpoints.TokenHeader, client.Token);
    }

    /// <summary>
    /// Trusts the master's own certificate by its pin (SHA-1 or SHA-256 of the certificate); with
    /// no pin, the usual checks.
    /// </summary>
    public static HttpMessageHandler Handler(string? thumbprint)
    {
        var handler = new HttpClientHandler();
        if (!string.IsNullOrEmpty(thumbprint))
        {
            // Accepts when the certificate's SHA-1 thumbprint equals the pin, when the hex SHA-256
            // of its raw bytes equals the pin with colons removed, or when the usual validation
            // found no errors; all comparisons ignore case. For example, a pin "AB:CD:…" is
            // compared to the SHA-256 as "ABCD…", while the SHA-1 comparison keeps the pin as
            // written.
            handler.ServerCertificateCustomValidationCallback = (_, certificate, _, errors) =>
                certificate is not null
                && (string.Equals(certificate.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Convert.ToHexString(SHA256.HashData(certificate.RawData)), thumbprint.Replace(":", ""),
                        StringComparison.OrdinalIgnoreCase)
                    || errors == System.Net.Security.SslPolicyErrors.None);
        }
        return handler;
    }

    public async Task<DbResult> QueryAsync(string sql, IReadOnlyDictionary<string, object?>? parameters = null,
        CancellationToken cancellationToken = default)
    {
        var answer = await PostAsync("till/query", new JsonObject { ["sql"] = sql, ["p"] = DbWire.EncodeParameters(parameters) }, cancellationToken)
            .ConfigureAwait(false);
        return DbWire.DecodeRows(answer["rows"]);
    }

    public async Task<int> ExecuteAsync(string sql, IReadOnlyDictionary<string, object?>? parameters = null,
        CancellationToken cancellationToken = default)
    {
        var answer = await PostAsync("till/execute", new JsonObject { ["sql"] = sql, ["p"] = DbWire.EncodeParameters(parameters) }, cancellationToken)
            .ConfigureAwait(false);
        // A missing "affected" field counts as zero rows.
        return answer["affected"]?.GetValue<int>() ?? 0;
    }

    public async Task<IReadOnlyList<DbCommandResult>> ExecuteBatchAsync(IReadOnlyList<DbCommand> commands,
        CancellationToken cancellationToken = default)
    {
        var list = new JsonArray();
        foreach (var command in commands) list.Add(DbWire.EncodeCommand(command));
        var answer = await PostAsync("till/batch", new JsonObject { ["commands"] = list }, cancellationToken).ConfigureAwait(false);
        // The conflict check comes before the results are read, so a batch that lost a race
        // returns no results at all.
        if (answer["conflict"]?.GetValue<string>() is { } conflict) throw new DbConflictException(conflict);
        // A missing results array gives an empty list, and a result without a rows array gets
        // DbResult.Empty.
        return (answer["results"] as JsonArray ?? [])
            .Select(result => new DbCommandResult(result?["affected"]?.GetValue<int>() ?? 0,
                result?["rows"] is JsonArray rows ? DbWire.DecodeRows(rows) : DbResult.Empty))
            .ToList();
    }

    /// <summary>Takes the table on the master for this till: null when this till holds it there, the other holder otherwise.</summary>
    public async Task<TableLockHolder?> TakeLockAsync(Guid table, long userId, string userName)
    {
        var answer = await PostAsync("till/locks/take", new JsonObject { ["table"] = table, ["userId"] = userId, ["userName"] = userName }, default)
            .ConfigureAwait(false);
        // An answer with no holder object means this till now holds the table.
        return answer["holder"] is JsonObject holder ? Holder(holder) : null;
    }

    /// <summary>Gives the table back on the master; one it does not hear of runs out there (<see cref="TableLocks.Expiry"/>).</summary>
    public async Task ReleaseLockAsync(Guid table)
    {
        try
        {
            // Only an unreachable master is ignored here; a refusal from the master still throws.
            await PostAsync("till/locks/release", new JsonObject { ["table"] = table }, default).ConfigureAwait(false);
        }
        catch (MasterUnreachableException)
        {
        }
    }

    /// <summary>A holder as the master's lock routes and pulse write it.</summary>
    public static TableLockHolder Holder(JsonNode holder) => new(holder["device"]!.GetValue<string>(), holder["deviceName"]!.GetValue<string>(),
        holder["userId"]!.GetValue<long>(), holder["userName"]!.GetValue<string>(), holder["since"]!.GetValue<DateTime>());

    private async Task<JsonObject> PostAsync(string path, JsonObject body, CancellationToken cancellationToken)
    {
        HttpResponseMessage response;
        string text;
        try
        {
            using var content = new StringContent(body.ToJsonString(DbWire.Json), Encoding.UTF8);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            response = await _http.PostAsync(path, content, cancellationToken).ConfigureAwait(false);
            text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // A cancellation the caller asked for passes through unchanged; a
            // TaskCanceledException without it is the client timeout and is reported like a
            // network failure.
            throw new MasterUnreachableException("Главната каса не одговара.", ex);
        }
        using (response)
        {
            // The body is parsed before the status is checked so that a refusal's "error" text can
            // be shown.
            var answer = Parse(text);
            if (!response.IsSuccessStatusCode)
            {
                // Server errors count as unreachable, so callers treat them like a lost
                // connection; any other failing status is a refusal with the master's "error"
                // text, or the status code when there is none.
                if ((int)response.StatusCode >= 500) throw new MasterUnreachableException($"Главната каса врати грешка {(int)response.StatusCode}.");
                throw new InvalidOperationException(answer?["error"]?.GetValue<string>() ?? $"Главната каса одби ({(int)response.StatusCode}).");
            }
            // A successful status whose body is not a JSON object is also treated as unreachable.
            if (answer is null) throw new MasterUnreachableException("Главната каса врати неразбирлив одговор.");
            if (answer["refused"]?.GetValue<string>() is { } refused) throw new InvalidOperationException(refused);
            return answer;
        }
    }

    private static JsonObject? Parse(string text)
    {
        try
        {
            // Valid JSON that is not an object, such as an array, also yields null.
            return JsonNode.Parse(text) as JsonObject;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    public void Dispose() => _http.Dispose();
}

public static partial class TillServices
{
    /// <summary>A second till works on the master's database.</summary>
    static partial void AddMasterBridge(IServiceCollection services, TillOptions options)
        => services.AddSingleton<IDbBridge>(_ => new MasterBridge(options.Client!));
}
