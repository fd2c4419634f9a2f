/*
 * Finds master tills on the local network and pairs this till with one as its second till.
 * Discovery makes a quick TCP probe of each neighbouring IPv4 address on the phones' port. Only
 * addresses that accept get the HTTPS ping that PairAsync also uses. Pairing pings first to
 * capture the master's certificate hash and check the schema version. It then posts the typed code
 * through a handler pinned to that hash, and saves the returned token and names as the client
 * configuration. AddSecondTill registers the MasterPulse only when such a configuration exists.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Web.Till;

namespace ZalmeVex.Till;

/// <summary>A master till found on the local network.</summary>
public sealed record FoundMaster(string Name, string Address);

/// <summary>
/// Looks for master tills on this computer's local networks: every address of its /24 networks
/// is tried on the phones' port, and those that answer <c>/till/ping</c> are masters.
/// </summary>
public static class TillDiscovery
{
    public static async Task<IReadOnlyList<FoundMaster>> FindAsync()
    {
        var candidates = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && a.PrefixLength >= 24)
            .SelectMany(a => Enumerable.Range(1, 254).Select(last =>
            {
                var bytes = a.Address.GetAddressBytes();
                bytes[3] = (byte)last;
                return new IPAddress(bytes);
            }).Where(ip => !ip.Equals(a.Address)))
            .Distinct()
            .ToList();
        // All candidates are probed at once, so the whole scan takes about as long as the slowest
        // probe rather than their sum.
        var found = await Task.WhenAll(candidates.Select(TryAsync)).ConfigureAwait(false);
        return [.. found.OfType<FoundMaster>().OrderBy(m => m.Name, StringComparer.CurrentCulture)];
    }

    private static async Task<FoundMaster?> TryAsync(IPAddress ip)
    {
        using (var probe = new TcpClient())
        {
            // The 400 ms limit keeps silent addresses from holding up the scan; only a port that
            // accepts goes on to the HTTPS ping.
            using var wait = new CancellationTokenSource(TimeSpan.FromMilliseconds(400));
            try
            {
                await probe.ConnectAsync(ip, PhoneService.DefaultPort, wait.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is SocketException or OperationCanceledException)
            {
                return null;
            }
        }
        var address = $"https://{ip}:{PhoneService.DefaultPort}/";
        var ping = await SetupWizardSteps.PingAsync(address, null).ConfigureAwait(false);
        // A master that names no host is listed under its IP address.
        return ping is null ? null : new FoundMaster(ping.Name.Length > 0 ? ping.Name : ip.ToString(), address);
    }
}

public static partial class SetupWizardSteps
{
    /// <summary>
    /// Pairs this till with a master as its second till: the master's certificate is pinned at
    /// this first contact, the code typed on the master is the access, and the pairing is saved
    /// to <see cref="AppPaths.ClientFile"/>. Returns why it failed, or null once paired.
    /// </summary>
    public static async Task<string?> PairAsync(string typedAddress, string? chosenAddress, string code, string tillName,
        ISecretProtector protector)
    {
        // An address picked from the discovery list wins over what was typed.
        var address = Address(string.IsNullOrWhiteSpace(chosenAddress) ? typedAddress : chosenAddress);
        if (address is null) return "Внесете ја адресата на главната каса (на пример 192.168.1.20).";
        code = code.Trim();
        tillName = tillName.Trim();
        if (code.Length == 0) return "Внесете го кодот што го покажува главната каса (Администрација → Втора каса).";
        if (tillName.Length == 0) return "Дајте ѝ име на оваа каса.";

        string? pin = null;
        // The callback stores the hex SHA-256 of the certificate seen on this first contact; the
        // pairing post below is made through a handler built from that value.
        var ping = await PingAsync(address, certificate => pin = certificate).ConfigureAwait(false);
        if (ping is null) return $"Главната каса на {new Uri(address).Host} не одговара.";
        if (MasterWait.VersionProblem(ping.Schema) is { } problem) return problem;

        using var http = new HttpClient(MasterBridge.Handler(pin)) { BaseAddress = new Uri(address), Timeout = TimeSpan.FromSeconds(15) };
        HttpResponseMessage response;
        try
        {
            response = await http.PostAsync("till/pair", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["code"] = code,
                ["name"] = tillName,
            })).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return "Главната каса не одговара: " + ex.Message;
        }
        using (response)
        {
            JsonObject? answer;
            try
            {
                answer = await response.Content.ReadFromJsonAsync<JsonObject>().ConfigureAwait(false);
            }
            catch (System.Text.Json.JsonException)
            {
                answer = null;
            }
            // Success needs both a 2xx status and a non-empty token. Otherwise the master's own
            // "error" text is shown, or else the status code.
            if (!response.IsSuccessStatusCode || answer?["token"]?.GetValue<string>() is not { Length: > 0 } token)
                return answer?["error"]?.GetValue<string>() ?? $"Главната каса одби ({(int)response.StatusCode}).";
            new ClientConfig
            {
                MasterUrl = address,
                Token = token,
                DeviceId = Guid.TryParse(answer["deviceId"]?.ToString(), out var id) ? id : Guid.Empty,
                Name = answer["name"]?.GetValue<string>() ?? tillName,
                MasterName = answer["hostName"]?.GetValue<string>() ?? ping.Name,
                Thumbprint = pin,
            }.Save(AppPaths.ClientFile, protector);
            return null;
        }
    }

    /// <summary>https://host:port/ from what was typed; null when nothing usable was.</summary>
    private static string? Address(string? text)
    {
        text = text?.Trim() ?? string.Empty;
        if (text.Length == 0) return null;
        if (!text.Contains("://", StringComparison.Ordinal)) text = "https://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Host.Length == 0) return null;
        var port = text.IndexOf(':', text.IndexOf("://", StringComparison.Ordinal) + 3) > 0 ? uri.Port : PhoneService.DefaultPort;
        return $"https://{uri.Host}:{port}/";
    }

    /// <summary>
    /// Asks <paramref name="address"/> who it is, trusting whatever certificate it shows (the
    /// pairing code is the access); <paramref name="certificate"/> is told the pin to keep.
    /// </summary>
    internal static async Task<MasterAnswer?> PingAsync(string address, Action<string>? certificate)
    {
        using var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, cert, _, _) =>
            {
                if (cert is not null) certificate?.Invoke(Convert.ToHexString(SHA256.HashData(cert.RawData)));
                // Any certificate is accepted as long as one is shown; only a missing one fails
                // the connection.
                return cert is not null;
            },
        };
        using var http = new HttpClient(handler) { BaseAddress = new Uri(address), Timeout = TimeSpan.FromSeconds(3) };
        try
        {
            var ping = await http.GetFromJsonAsync<JsonObject>("till/ping").ConfigureAwait(false);
            return ping is null ? null : new MasterAnswer(ping["host"]?.GetValue<string>() ?? string.Empty, ping["schemaVersion"]?.GetValue<int>() ?? 0);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or InvalidOperationException)
        {
            return null;
        }
    }
}

public static partial class TillServices
{
    /// <summary>A second till's pulse to its master.</summary>
    static partial void AddSecondTill(IServiceCollection services, TillOptions options)
    {
        // A till without a client configuration is a master and gets no pulse.
        if (options.Client is not { } client) return;
        services.AddSingleton(sp => new MasterPulse(client, sp.GetRequiredService<TableLocks>(), sp.GetRequiredService<FloorSignal>(),
            sp.GetService<KitchenBoard>(), sp.GetService<ILogger<MasterPulse>>()));
        // The hosted service resolves the same singleton, so the pulse loop runs on the instance
        // that others read Online and Down from.
        services.AddSingleton<IHostedService>(sp => sp.GetRequiredService<MasterPulse>());
    }
}
