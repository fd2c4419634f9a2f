using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ZalmeVex.Core.Application;
using ZalmeVex.Data;
using ZalmeVex.Web.Till;

namespace ZalmeVex.Till;

/// <summary>What the master till says of itself when asked (<c>/till/ping</c>).</summary>
public sealed record MasterAnswer(string Name, int Schema);

/// <summary>The wait of a second till for its master: at the start, and while the screen is masked.</summary>
public static class MasterWait
{
    /// <summary>How often the master is asked again.</summary>
    public static readonly TimeSpan Every = TimeSpan.FromSeconds(5);

    public static string Waiting(ClientConfig client) =>
        $"Се чека главната каса{(client.MasterName.Length > 0 ? $" „{client.MasterName}“" : string.Empty)} на {client.Master.Host}…";

    /// <summary>Asks the master who it is; null (and <paramref name="why"/> told) when it does not answer.</summary>
    public static async Task<MasterAnswer?> TryAsync(ClientConfig client, Action<string> why)
    {
        try
        {
            using var http = new HttpClient(MasterBridge.Handler(client.Thumbprint)) { BaseAddress = client.Master, Timeout = TimeSpan.FromSeconds(5) };
            // No ConfigureAwait(false): the waiting screen is told why on its own dispatcher.
            var ping = await http.GetFromJsonAsync<JsonObject>("till/ping");
            return new MasterAnswer(ping?["host"]?.GetValue<string>() ?? string.Empty, ping?["schemaVersion"]?.GetValue<int>() ?? 0);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            why($"Главната каса на {client.Master.Host} не одговара ({ex.Message}). Се проверува одново на секои {Every.TotalSeconds:0} секунди.");
            return null;
        }
    }

    /// <summary>Why this till cannot work on the master's database of schema <paramref name="schema"/>; null when it can.</summary>
    public static string? VersionProblem(int schema) => schema == MigrationRunner.NewestVersion ? null
        : schema < MigrationRunner.NewestVersion
            ? $"Главната каса е на постара верзија (база {schema}, оваа каса {MigrationRunner.NewestVersion}). Надградете ја главната каса."
            : $"Оваа каса е на постара верзија (база {MigrationRunner.NewestVersion}, главната {schema}). Надградете ја оваа каса.";

    public static string MaskSince(DateTime? lostAt) => lostAt is { } at
        ? $"Без врска од {at.ToString("HH:mm", CultureInfo.InvariantCulture)} ({Math.Max(0, (int)(DateTime.Now - at).TotalMinutes)} мин.)."
        : "Се чека главната каса…";
}

/// <summary>
/// A second till's pulse to its master (<c>/till/pulse</c>): it keeps this till's table locks
/// alive there, holds here the tables others hold there, hears of floor changes, passes its own
/// floor and kitchen changes on, and says whether the master is reachable.
/// </summary>
public sealed class MasterPulse : BackgroundService
{
    private readonly ClientConfig _client;
    private readonly TableLocks _locks;
    private readonly FloorSignal _floor;
    private readonly ILogger<MasterPulse>? _log;
    private readonly HttpClient _http;
    private int? _floorVersion;
    private volatile bool _online;
    private DateTime? _lostAt;

    public MasterPulse(ClientConfig client, TableLocks locks, FloorSignal floor, KitchenBoard? kitchen = null,
        ILogger<MasterPulse>? log = null, HttpMessageHandler? handler = null)
    {
        _client = client;
        _locks = locks;
        _floor = floor;
        _log = log;
        _http = new HttpClient(handler ?? MasterBridge.Handler(client.Thumbprint)) { BaseAddress = client.Master, Timeout = TimeSpan.FromSeconds(5) };
        _http.DefaultRequestHeaders.Add(TillEndpoints.TokenHeader, client.Token);
        floor.Forward = () => _ = PokeAsync("till/floor/raise");
        if (kitchen is not null) kitchen.Forward = () => _ = PokeAsync("till/kitchen/raise");
    }

    public bool Online => _online;

    /// <summary>The master did not answer the last pulse (or a call found it unreachable).</summary>
    public bool Down => _lostAt is not null;

    /// <summary>Since when the master has not answered.</summary>
    public DateTime? LostAt => _lostAt;

    public event Action? StateChanged;

    public string Describe() => _online
        ? $"Главна каса{(_client.MasterName.Length > 0 ? $" „{_client.MasterName}“" : string.Empty)}: поврзана"
        : "Главна каса: " + MasterWait.MaskSince(_lostAt);

    /// <summary>A call to the master found it unreachable.</summary>
    public void ReportUnreachable() => Set(false);

    private void Set(bool online)
    {
        var changed = online != _online || (!online && _lostAt is null);
        _online = online;
        _lostAt = online ? null : _lostAt ?? DateTime.Now;
        if (changed) StateChanged?.Invoke();
    }

    /// <summary>One pulse; true when the master answered.</summary>
    public async Task<bool> PulseAsync(CancellationToken cancellationToken = default)
    {
        var holds = new JsonArray();
        foreach (var (table, holder) in _locks.Snapshot())
        {
            if (holder.Device == _client.Device) holds.Add(table.ToString());
        }
        try
        {
            using var content = new StringContent(new JsonObject { ["holds"] = holds }.ToJsonString(), Encoding.UTF8, "application/json");
            using var response = await _http.PostAsync("till/pulse", content, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                Set(false);
                return false;
            }
            var answer = await response.Content.ReadFromJsonAsync<JsonObject>(cancellationToken).ConfigureAwait(false);
            var floor = answer?["floor"]?.GetValue<int>();
            if (floor is not null && _floorVersion is not null && floor != _floorVersion) _floor.RaiseLocal();
            _floorVersion = floor;
            if (answer?["locks"] is JsonArray locks) Mirror(locks);
            Set(true);
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException
                                       || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            _log?.LogDebug(ex, "Master pulse failed");
            Set(false);
            return false;
        }
    }

    /// <summary>Holds here what others hold on the master, and lets go of what they gave back, so the floor shows it.</summary>
    private void Mirror(JsonArray locks)
    {
        var others = locks.Select(held => (Table: held!["table"]!.GetValue<Guid>(), Holder: MasterBridge.Holder(held)))
            .Where(held => held.Holder.Device != _client.Device).ToList();
        foreach (var (table, holder) in _locks.Snapshot())
        {
            if (holder.Device != _client.Device && !others.Any(o => o.Table == table && o.Holder.Device == holder.Device))
                _locks.Release(table, holder.Device);
        }
        foreach (var (table, holder) in others) _locks.TryTake(table, holder.Device, holder.DeviceName, holder.UserId, holder.UserName);
    }

    private async Task PokeAsync(string path)
    {
        try
        {
            using var content = new StringContent("{}", Encoding.UTF8, "application/json");
            using var response = await _http.PostAsync(path, content).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Set(false);
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                await PulseAsync(stoppingToken).ConfigureAwait(false);
                await Task.Delay(MasterWait.Every, stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    public override void Dispose()
    {
        _http.Dispose();
        base.Dispose();
    }
}
