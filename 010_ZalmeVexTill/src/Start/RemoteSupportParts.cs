using System.Diagnostics;

namespace ZalmeVex.Till;

/// <summary>Where a remote support session stands.</summary>
public enum RemoteSupportState
{
    Off,
    Starting,
    Active,
}

/// <summary>Who let the session start.</summary>
public enum RemoteSupportOrigin
{
    /// <summary>Someone at the till, from Administration.</summary>
    Admin,

    /// <summary>Support, through Stratus, on a till that allows it with nobody there.</summary>
    Stratus,
}

/// <summary>The rules of a remote support session and the settings it keeps.</summary>
public static class RemoteSupportRules
{
    /// <summary>A session ends by itself after this long.</summary>
    public static readonly TimeSpan SessionLimit = TimeSpan.FromHours(3);

    /// <summary>Whether support may connect with nobody at the till ("true"/"false").</summary>
    public const string UnattendedKey = "remote_support.unattended";

    /// <summary>The relay the till opens its tunnel to, as <c>user@host:port</c> (port 22 when left out).</summary>
    public const string RelayKey = "remote_support.relay";

    /// <summary>The till's own ssh server, reached by support through the tunnel.</summary>
    public const int TerminalPort = 22;

    /// <summary>The screen server (VNC) reached through the tunnel, when one runs.</summary>
    public const int ScreenPort = 5900;

    /// <summary>Splits <c>user@host:port</c>; null when it has no user or host.</summary>
    public static (string User, string Host, int Port)? ParseRelay(string? relay)
    {
        if (string.IsNullOrWhiteSpace(relay)) return null;
        var at = relay.IndexOf('@');
        if (at <= 0) return null;
        var hostPort = relay[(at + 1)..].Trim();
        var port = 22;
        var colon = hostPort.LastIndexOf(':');
        if (colon > 0 && int.TryParse(hostPort[(colon + 1)..], out var p))
        {
            port = p;
            hostPort = hostPort[..colon];
        }
        return hostPort.Length == 0 ? null : (relay[..at].Trim(), hostPort, port);
    }
}

/// <summary>The OpenSSH programs the session runs.</summary>
public static class RemoteSupportCommand
{
    /// <summary>The ssh client's path, or null when there is none.</summary>
    public static string? FindSsh() => Find(OperatingSystem.IsWindows() ? "ssh.exe" : "ssh");

    /// <summary>ssh-keygen's path, or null.</summary>
    public static string? FindKeygen() => Find(OperatingSystem.IsWindows() ? "ssh-keygen.exe" : "ssh-keygen");

    private static string? Find(string program)
    {
        var folders = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries).ToList();
        if (OperatingSystem.IsWindows())
            folders.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "OpenSSH"));
        else
            folders.AddRange(["/usr/bin", "/usr/local/bin"]);
        return folders.Select(folder => Path.Combine(folder, program)).FirstOrDefault(File.Exists);
    }

    /// <summary>Runs a program to its end; its exit code and what it wrote.</summary>
    internal static async Task<(int Code, string Output)> RunAsync(string program, params string[] arguments)
    {
        var info = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        using var process = Process.Start(info) ?? throw new InvalidOperationException(program + " did not start");
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync().ConfigureAwait(false);
        return (process.ExitCode, (await output.ConfigureAwait(false)) + (await error.ConfigureAwait(false)));
    }
}

/// <summary>Which screen server lets support see this till's screen.</summary>
public static class RemoteSupportScreen
{
    private static readonly string[] Servers = OperatingSystem.IsWindows()
        ? ["tvnserver.exe", "winvnc.exe"]
        : ["x11vnc", "wayvnc"];

    /// <summary>The path of the first screen server found, or null.</summary>
    public static string? Detect()
    {
        var folders = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        return Servers.SelectMany(server => folders.Select(folder => Path.Combine(folder, server))).FirstOrDefault(File.Exists);
    }

    /// <summary>What <see cref="Detect"/> found, in words.</summary>
    public static string Describe(string? server) => server is null
        ? "Нема VNC сервер — екранот не е достапен, само терминалот."
        : $"{Path.GetFileNameWithoutExtension(server)} (само локално, порта {RemoteSupportRules.ScreenPort})";
}

/// <summary>
/// The till's own ssh key, made the first time it is asked for; support lets it into the relay by
/// its <see cref="Fingerprint"/>.
/// </summary>
public sealed class RemoteSupportKey(string folder)
{
    private readonly Lock _gate = new();

    /// <summary>The private key file.</summary>
    public string File => Path.Combine(folder, "id_ed25519");

    /// <summary>The key's SHA256 fingerprint; makes the key when there is none yet.</summary>
    public string Fingerprint
    {
        get
        {
            lock (_gate)
            {
                var keygen = RemoteSupportCommand.FindKeygen()
                             ?? throw new InvalidOperationException("Нема ssh-keygen (OpenSSH).");
                if (!System.IO.File.Exists(File))
                {
                    Directory.CreateDirectory(folder);
                    var (made, output) = RemoteSupportCommand.RunAsync(keygen, "-q", "-t", "ed25519", "-N", "", "-C",
                        "zalmevex-" + Environment.MachineName, "-f", File).GetAwaiter().GetResult();
                    if (made != 0) throw new InvalidOperationException(output.Trim());
                }
                var (code, text) = RemoteSupportCommand.RunAsync(keygen, "-l", "-f", File + ".pub").GetAwaiter().GetResult();
                if (code != 0) throw new InvalidOperationException(text.Trim());
                // "256 SHA256:… comment (ED25519)"
                return text.Split(' ', StringSplitOptions.RemoveEmptyEntries) is { Length: > 1 } parts ? parts[1] : text.Trim();
            }
        }
    }
}
