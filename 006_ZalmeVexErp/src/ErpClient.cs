using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace ZalmeVex.Erp;

/// <summary>
/// The ERP's REST API, reached on the same host and path as the doorbell (<c>{base}/zalmevex/v1/</c>) and with the
/// same headers. Every call returns an <see cref="ErpCall{T}"/> rather than throwing; only a cancellation asked for
/// by the caller is thrown.
/// </summary>
public sealed class ErpClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly ErpOptions _options;

    /// <param name="http">The connection the calls go over</param>
    /// <param name="options">Read at every call, so a reload of address or key applies at once</param>
    public ErpClient(HttpClient http, ErpOptions options)
    {
        _http = http;
        _options = options;
    }

    /// <summary>The hub's description of itself: protocol, company, till and capabilities.</summary>
    public Task<ErpCall<ErpInfo>> GetInfoAsync(CancellationToken cancellationToken = default)
        => SendAsync<ErpInfo>(HttpMethod.Get, "info", null, cancellationToken);

    /// <summary>One page of a list (groups, products, barcodes, users, customers, priceRules) after the cursor.</summary>
    public Task<ErpCall<ErpPage<T>>> GetPageAsync<T>(string list, string cursor, int limit, CancellationToken cancellationToken = default)
        => SendAsync<ErpPage<T>>(HttpMethod.Get,
            $"{list}?cursor={Uri.EscapeDataString(cursor ?? string.Empty)}&limit={limit}", null, cancellationToken);

    /// <summary>The whole set of modifier groups and combos.</summary>
    public Task<ErpCall<ErpModifierSet>> GetModifiersAsync(CancellationToken cancellationToken = default)
        => SendAsync<ErpModifierSet>(HttpMethod.Get, "modifiers", null, cancellationToken);

    /// <summary>Posts customers, documents or closures; the ERP answers once per item.</summary>
    public Task<ErpCall<ErpResults>> PostAsync(string list, object body, CancellationToken cancellationToken = default)
        => SendAsync<ErpResults>(HttpMethod.Post, list, body, cancellationToken);

    private async Task<ErpCall<T>> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        if (!_options.IsConfigured)
        {
            return ErpCall<T>.Fail(ErpOutcome.Unreachable, "ERP: address or key not set");
        }

        HttpResponseMessage response;
        try
        {
            using var request = new HttpRequestMessage(method, new Uri(_options.BaseUrl + "/zalmevex/v1/" + path));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _options.Key);
            request.Headers.TryAddWithoutValidation("X-ZalmeVex-Till", _options.TillId);
            request.Headers.TryAddWithoutValidation("X-ZalmeVex-Version", _options.AppVersion);
            if (body is not null)
            {
                request.Content = JsonContent.Create(body, body.GetType(), options: Json);
            }

            response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException or UriFormatException
                                              || (exception is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // A TaskCanceledException the caller did not ask for is the HttpClient's timeout.
            return ErpCall<T>.Fail(ErpOutcome.Unreachable, "ERP: " + exception.Message);
        }

        using (response)
        {
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var outcome = response.StatusCode switch
                {
                    HttpStatusCode.ServiceUnavailable or HttpStatusCode.TooManyRequests => ErpOutcome.Busy,
                    HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity => ErpOutcome.Malformed,
                    _ => ErpOutcome.Unreachable,
                };
                return ErpCall<T>.Fail(outcome, $"ERP: HTTP {(int)response.StatusCode} {MessageOf(text)}".TrimEnd());
            }

            try
            {
                var value = JsonSerializer.Deserialize<T>(text, Json);
                return value is null
                    ? ErpCall<T>.Fail(ErpOutcome.Malformed, "ERP: empty answer")
                    : ErpCall<T>.Success(value);
            }
            catch (JsonException exception)
            {
                return ErpCall<T>.Fail(ErpOutcome.Malformed, "ERP: unreadable answer: " + exception.Message);
            }
        }
    }

    /// <summary>The "message" of an error body, or nothing when the body has none.</summary>
    private static string MessageOf(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            return document.RootElement.ValueKind == JsonValueKind.Object
                   && document.RootElement.TryGetProperty("message", out var message)
                   && message.ValueKind == JsonValueKind.String
                ? message.GetString() ?? string.Empty
                : string.Empty;
        }
        catch (JsonException)
        {
            return string.Empty;
        }
    }
}
