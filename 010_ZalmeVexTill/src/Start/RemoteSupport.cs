using System.Diagnostics;
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Till;

/// <summary>
/// A remote support session: the till opens an ssh tunnel to the support relay, through which
/// support reaches the till's own ssh server (and its screen server, where one runs), with no change
/// to the router. It ends when stopped, when the tunnel drops, or after
/// <see cref="RemoteSupportRules.SessionLimit"/>. Every start and stop goes to the audit log.
/// </summary>
public sealed class RemoteSupport : IDisposable
{
    private const string ActiveMessage = "Далечинската поддршка е активна.";

    private readonly ISettingsStore _settings;
    private readonly IAuditLog? _audit;
    private readonly IClock _clock;
    private readonly ILogger _logger;
    private readonly Lock _gate = new();
    private Process? _tunnel;
    private Timer? _limit;

    public RemoteSupport(ISettingsStore settings, IAuditLog? audit, IClock clock, ILogger<RemoteSupport> logger, string folder)
    {
        _settings = settings;
        _audit = audit;
        _clock = clock;
        _logger = logger;
        Key = new RemoteSupportKey(folder);
        KnownHosts = Path.Combine(folder, "known_hosts");
    }

    /// <summary>The session object the till registered.</summary>
    public static RemoteSupport For(IServiceProvider services) => services.GetRequiredService<RemoteSupport>();

    /// <summary>Raised, on any thread, whenever the state or message changes.</summary>
    public event Action? Changed;

    public RemoteSupportState State { get; private set; } = RemoteSupportState.Off;

    /// <summary>When an active session ends by itself.</summary>
    public DateTime? EndsAt { get; private set; }

    /// <summary>Who from support is connected, when Stratus said.</summary>
    public string Staff { get; private set; } = string.Empty;

    /// <summary>How the last session went or why it did not start; empty before any.</summary>
    public string LastMessage { get; private set; } = string.Empty;

    /// <summary>The till's ssh key.</summary>
    public RemoteSupportKey Key { get; }

    /// <summary>Relay host keys seen, kept beside the key.</summary>
    private string KnownHosts { get; }

    /// <summary>Whether support may connect with nobody at the till.</summary>
    public Task<bool> AllowFromStratusAsync() => _settings.GetBoolAsync(RemoteSupportRules.UnattendedKey);

    public async Task SetAllowFromStratusAsync(bool allow, long userId)
    {
        await _settings.SetAsync(RemoteSupportRules.UnattendedKey, allow ? "true" : "false").ConfigureAwait(false);
        if (_audit is not null)
            await _audit.WriteAsync("remote_support.unattended", userId: userId, data: new { allow }).ConfigureAwait(false);
    }

    /// <summary>
    /// Opens the tunnel. Null when the session is starting; otherwise why it cannot. A start from
    /// Stratus needs the till to allow unattended support.
    /// </summary>
    public async Task<string?> StartAsync(RemoteSupportOrigin origin, long userId, string staff = "")
    {
        if (State != RemoteSupportState.Off) return null;
        if (origin == RemoteSupportOrigin.Stratus && !await AllowFromStratusAsync().ConfigureAwait(false))
            return "Касата не дозволува поддршка кога никој не е на неа.";
        if (RemoteSupportCommand.FindSsh() is not { } ssh)
            return "Нема OpenSSH клиент (ssh) — мора да се инсталира.";
        if (RemoteSupportRules.ParseRelay(await _settings.GetAsync(RemoteSupportRules.RelayKey).ConfigureAwait(false)) is not { } relay)
            return "Релејот за далечинска поддршка не е поставен.";
        try
        {
            _ = Key.Fingerprint;
        }
        catch (Exception ex)
        {
            return "Клучот не може да се направи: " + ex.Message;
        }

        var info = new ProcessStartInfo(ssh) { RedirectStandardError = true, RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var argument in new[]
                 {
                     "-N", "-T", "-i", Key.File, "-p", relay.Port.ToString(CultureInfo.InvariantCulture),
                     "-o", "BatchMode=yes", "-o", "ExitOnForwardFailure=yes", "-o", "ServerAliveInterval=30",
                     "-o", "StrictHostKeyChecking=accept-new", "-o", "UserKnownHostsFile=" + KnownHosts,
                     "-R", $"0:127.0.0.1:{RemoteSupportRules.TerminalPort}",
                 })
            info.ArgumentList.Add(argument);
        if (RemoteSupportScreen.Detect() is not null)
        {
            info.ArgumentList.Add("-R");
            info.ArgumentList.Add($"0:127.0.0.1:{RemoteSupportRules.ScreenPort}");
        }
        info.ArgumentList.Add($"{relay.User}@{relay.Host}");

        Process process;
        lock (_gate)
        {
            if (State != RemoteSupportState.Off) return null;
            try
            {
                process = Process.Start(info) ?? throw new InvalidOperationException("ssh did not start");
            }
            catch (Exception ex)
            {
                return "ssh не може да се стартува: " + ex.Message;
            }
            _tunnel = process;
            Staff = staff;
            State = RemoteSupportState.Starting;
            LastMessage = "Се поврзува со релејот…";
        }
        Changed?.Invoke();
        _logger.LogInformation("Remote support starting ({Origin}) to {Host}:{Port}", origin, relay.Host, relay.Port);
        if (_audit is not null)
            await _audit.WriteAsync("remote_support.start", userId: userId == 0 ? null : userId,
                data: new { origin = origin.ToString(), relay = relay.Host }).ConfigureAwait(false);
        _ = WatchAsync(process, info.ArgumentList.Count(a => a == "-R"));
        return null;
    }

    /// <summary>Closes the tunnel, saying why.</summary>
    public async Task StopAsync(string reason, long userId = 0)
    {
        Process? tunnel;
        lock (_gate)
        {
            tunnel = _tunnel;
            _tunnel = null;
            if (tunnel is null && State == RemoteSupportState.Off) return;
            End(reason);
        }
        Kill(tunnel);
        Changed?.Invoke();
        _logger.LogInformation("Remote support stopped: {Reason}", reason);
        if (_audit is not null)
            await _audit.WriteAsync("remote_support.stop", userId: userId == 0 ? null : userId, data: new { reason })
                .ConfigureAwait(false);
    }

    /// <summary>
    /// Reads what ssh says: the session is active once the relay gave every forward its port, and
    /// over when ssh ends.
    /// </summary>
    private async Task WatchAsync(Process process, int forwards)
    {
        var allocated = 0;
        var last = string.Empty;
        while (await process.StandardError.ReadLineAsync().ConfigureAwait(false) is { } line)
        {
            last = line;
            if (!line.StartsWith("Allocated port", StringComparison.Ordinal) || ++allocated < forwards) continue;
            lock (_gate)
            {
                if (_tunnel != process) return;
                State = RemoteSupportState.Active;
                EndsAt = _clock.Now + RemoteSupportRules.SessionLimit;
                LastMessage = ActiveMessage;
                _limit = new Timer(_ => _ = StopAsync("Сесијата заврши по " +
                    ((int)RemoteSupportRules.SessionLimit.TotalHours).ToString(CultureInfo.InvariantCulture) + " часа."),
                    null, RemoteSupportRules.SessionLimit, Timeout.InfiniteTimeSpan);
            }
            _logger.LogInformation("Remote support active: {Forward}", line);
            Changed?.Invoke();
        }
        await process.WaitForExitAsync().ConfigureAwait(false);
        lock (_gate)
        {
            if (_tunnel != process) return;
            _tunnel = null;
            End(last.Length > 0 ? "Врската со релејот прекина: " + last : "Врската со релејот прекина.");
        }
        _logger.LogWarning("Remote support tunnel ended: {Last}", last);
        Changed?.Invoke();
    }

    private void End(string reason)
    {
        _limit?.Dispose();
        _limit = null;
        State = RemoteSupportState.Off;
        EndsAt = null;
        Staff = string.Empty;
        LastMessage = reason;
    }

    private static void Kill(Process? process)
    {
        if (process is null) return;
        try
        {
            if (!process.HasExited) process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException) { }
    }

    public void Dispose()
    {
        Process? tunnel;
        lock (_gate)
        {
            tunnel = _tunnel;
            _tunnel = null;
            _limit?.Dispose();
        }
        Kill(tunnel);
    }
}
