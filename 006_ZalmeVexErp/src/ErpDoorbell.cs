using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using ZalmeVex.Core.Application;

namespace ZalmeVex.Erp;

/// <summary>
/// The hub rings before the interval does, so a sale reaches every other till the moment its pull runs, rather than whenever the
/// hub's clock next says so. It pulls nothing itself: core writes rows, and the interval pull is the only thing that writes them,
/// whatever asked for them
/// </summary>
public sealed class ErpDoorbell
{
    /// <summary>Every thirty seconds, because a proxy somewhere between here and there closes a connection its path forgot</summary>
    public static readonly TimeSpan PingEvery = TimeSpan.FromSeconds(30);

    /// <summary>A hub that answers nothing for two minutes is not a hub — drop it and let the next connection say so itself</summary>
    public static readonly TimeSpan SilentFor = TimeSpan.FromSeconds(120);

    private static readonly TimeSpan LongestWait = TimeSpan.FromMinutes(5);

    private readonly ErpOptions _options;
    private readonly SyncSignals _signals;
    private readonly ILogger? _log;

    public ErpDoorbell(ErpOptions options, SyncSignals signals, ILogger? log = null)
    {
        _options = options;
        _signals = signals;
        _log = log;
    }

    public bool IsConnected { get; private set; }

    public int Rings { get; private set; }

    /// <summary>The hub's address as a socket's: the same host and path the API is reached by, so now they cannot differ</summary>
    public static Uri Address(string baseUrl)
    {
        // Only a leading "http" is replaced, case-insensitively, so http becomes ws and https
        // becomes wss.
        var root = Regex.Replace(baseUrl.TrimEnd('/'), "^http", "ws", RegexOptions.IgnoreCase);

        return new Uri(root + "/zalmevex/v1/doorbell");
    }

    /// <summary>Connects and listens for as long as the service runs, so it is started once and stopped once</summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        // The backoff starts at five seconds and is reset to it after every connection that ended
        // normally.
        var wait = TimeSpan.FromSeconds(5);

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // ListenAsync returns true whenever it gets as far as returning, so reaching here
                // resets the backoff; only the caught exceptions keep it growing.
                if (await ListenAsync(cancellationToken).ConfigureAwait(false))
                {
                    wait = TimeSpan.FromSeconds(5);
                }
            }
            catch (Exception exception) when (exception is WebSocketException or HttpRequestException or IOException or TimeoutException)
            {
                // Network failures are expected while the hub is unreachable, so they are logged
                // as information and retried rather than rethrown.
                _log?.LogInformation("ERP doorbell: {Message}", exception.Message);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            finally
            {
                IsConnected = false;
            }

            try
            {
                await Task.Delay(wait, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // Doubling from five seconds gives 10, 20, 40, 80, 160, then stays at 300 once
            // LongestWait is reached.
            wait = TimeSpan.FromTicks(Math.Min(wait.Ticks * 2, LongestWait.Ticks));
        }
    }

    private async Task<bool> ListenAsync(CancellationToken cancellationToken)
    {
        using var socket = new ClientWebSocket();
        // The till identifies itself by headers on the upgrade request, before any message is
        // exchanged.
        socket.Options.SetRequestHeader("Authorization", "Bearer " + _options.Key);
        socket.Options.SetRequestHeader("X-ZalmeVex-Till", _options.TillId);
        socket.Options.SetRequestHeader("X-ZalmeVex-Version", _options.AppVersion);
        // Keep-alive needs a receive call in flight, and a router is never told the client went — so the pings come from ours
        socket.Options.KeepAliveInterval = TimeSpan.Zero;

        using (var connecting = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            // Connecting gets fifteen seconds of its own; the listen loop afterwards uses the
            // caller's token and the silence check instead.
            connecting.CancelAfter(TimeSpan.FromSeconds(15));
            try
            {
                await socket.ConnectAsync(Address(_options.BaseUrl), connecting.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new TimeoutException("Connecting to the hub took longer than fifteen seconds");
            }
        }

        await SendAsync(socket, JsonSerializer.Serialize(new { type = "hello", till = _options.TillId, v = "1" }), cancellationToken).ConfigureAwait(false);
        // Marked connected only after the hello is sent, so a failed handshake never shows as
        // connected.
        IsConnected = true;
        _log?.LogInformation("ERP doorbell: connected");

        using var quiet = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Updated by the receive loop and read by the ping loop, which compares it against
        // SilentFor every thirty seconds.
        var lastHeard = DateTime.UtcNow;
        var pinging = Task.Run(
            async () =>
            {
                while (!quiet.IsCancellationRequested)
                {
                    await Task.Delay(PingEvery, quiet.Token).ConfigureAwait(false);
                    if (DateTime.UtcNow - lastHeard > SilentFor)
                    {
                        _log?.LogInformation("ERP doorbell: silent for two minutes, dropping");
                        // Cancelling quiet ends the pending receive, which the catch below turns
                        // into a normal return and a reconnect.
                        await quiet.CancelAsync().ConfigureAwait(false);
                        return;
                    }

                    await SendAsync(socket, "{\"type\":\"ping\"}", quiet.Token).ConfigureAwait(false);
                }
            },
            quiet.Token);

        var buffer = new byte[8192];

        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var message = new StringBuilder();
                WebSocketReceiveResult result;

                do
                {
                    result = await socket.ReceiveAsync(buffer, quiet.Token).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // The hub going away is the normal way for it to end, never an error
                        return true;
                    }

                    // Fragments are collected as bytes turned to text per fragment; a multi-byte
                    // character split across two fragments would not decode whole.
                    message.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                }
                while (!result.EndOfMessage);

                // Any complete message counts as hearing from the hub, including its pings and
                // pongs.
                lastHeard = DateTime.UtcNow;
                await HandleAsync(socket, message.ToString(), quiet.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Dropped for being silent — the caller reconnects, and that is the whole of the keep-alive
        }
        finally
        {
            // The ping loop is stopped and awaited on every way out, so no ping is sent on a
            // socket being disposed.
            await quiet.CancelAsync().ConfigureAwait(false);
            try { await pinging.ConfigureAwait(false); } catch (OperationCanceledException) { }
        }

        return true;
    }

    private async Task HandleAsync(ClientWebSocket socket, string text, CancellationToken cancellationToken)
    {
        string type;
        string what;

        try
        {
            using var document = JsonDocument.Parse(text);
            // A missing or null type or what becomes an empty string, so unknown shapes fall
            // through the switch unhandled.
            type = document.RootElement.TryGetProperty("type", out var t) ? t.GetString() ?? string.Empty : string.Empty;
            what = document.RootElement.TryGetProperty("what", out var w) ? w.GetString() ?? string.Empty : string.Empty;
        }
        catch (JsonException)
        {
            // A message that is not ours is not an error either — it is ignored
            return;
        }

        switch (type)
        {
            case "ping":
                await SendAsync(socket, "{\"type\":\"pong\"}", cancellationToken).ConfigureAwait(false);
                break;

            case "sync":
                Rings++;
                // An empty or all-blank list means pull every channel; otherwise only the named
                // ones, with spaces around names dropped.
                var channels = what.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (channels.Length == 0)
                {
                    _signals.PullNow();
                }
                else
                {
                    _signals.PullNow(channels);
                }

                break;
        }
    }

    private static Task SendAsync(ClientWebSocket socket, string text, CancellationToken cancellationToken)
        => socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, cancellationToken);
}
