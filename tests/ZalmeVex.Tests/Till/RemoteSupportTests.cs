/*
 * Drives RemoteSupport against a real OpenSSH server on loopback. A temp config lets in only the
 * till's own key and allows TCP forwarding. The session test starts sshd, points the relay setting
 * at it, waits for the state to reach Active, and then stops the session. The second test checks
 * the rules applied before any connection: a start from Stratus is refused until unattended access
 * is allowed, and a missing relay is reported. Both tests use an in-memory settings store and a
 * temp folder that is always deleted.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging.Abstractions;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;

namespace ZalmeVex.Tests.Till;

/// <summary>A remote support session against Debian's OpenSSH server on loopback, the relay's stand-in.</summary>
public sealed class RemoteSupportTests
{
    /// <summary>
    /// Keeps settings in a dictionary. GetBoolAsync reads "true" or "1" as true, any other stored
    /// value as false, and a missing key as the fallback.
    /// </summary>
    private sealed class Settings : ISettingsStore
    {
        private readonly Dictionary<string, string?> _values = [];
        public Task<string?> GetAsync(string key, CancellationToken cancellationToken = default) => Task.FromResult(_values.GetValueOrDefault(key));
        public async Task<bool> GetBoolAsync(string key, bool fallback = false, CancellationToken cancellationToken = default)
            => await GetAsync(key, cancellationToken) is { } value ? value is "true" or "1" : fallback;
        public Task SetAsync(string key, string? value, CancellationToken cancellationToken = default)
        {
            _values[key] = value;
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task Session_OpensTheTunnelToTheRelayAndStops()
    {
        // The test is skipped, not failed, on machines without both the sshd server and an ssh
        // client.
        if (!File.Exists("/usr/sbin/sshd") || RemoteSupportCommand.FindSsh() is null) Assert.Skip("OpenSSH server and client are needed.");
        var folder = Directory.CreateTempSubdirectory("zv-support-").FullName;
        Process? relay = null;
        var settings = new Settings();
        using var support = new RemoteSupport(settings, null, new SystemClock(), NullLogger<RemoteSupport>.Instance, Path.Combine(folder, "till"));
        try
        {
            // The relay lets the till's own key in, and nothing else.
            _ = support.Key.Fingerprint;
            File.Copy(support.Key.File + ".pub", Path.Combine(folder, "authorized_keys"));
            await Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", Path.Combine(folder, "host_key"));
            var port = FreePort();
            File.WriteAllText(Path.Combine(folder, "sshd_config"), $"""
                Port {port}
                ListenAddress 127.0.0.1
                HostKey {folder}/host_key
                AuthorizedKeysFile {folder}/authorized_keys
                PidFile none
                StrictModes no
                UsePAM no
                PasswordAuthentication no
                KbdInteractiveAuthentication no
                AllowTcpForwarding yes
                """);
            // sshd refuses to start without this directory. CreateDirectory does nothing if it
            // already exists.
            Directory.CreateDirectory("/run/sshd");
            // -D keeps sshd in the foreground, so the process can be killed in finally, and -e
            // sends its log to standard error.
            relay = Process.Start(new ProcessStartInfo("/usr/sbin/sshd", ["-D", "-e", "-f", Path.Combine(folder, "sshd_config")])
                { RedirectStandardError = true, UseShellExecute = false })!;
            await settings.SetAsync(RemoteSupportRules.RelayKey, $"{Environment.UserName}@127.0.0.1:{port}");
            // Waits up to 100 × 100 ms = 10 s for sshd to accept connections before the session
            // starts.
            for (var i = 0; i < 100 && !Listening(port); i++) await Task.Delay(100);

            var changes = 0;
            // Interlocked keeps the count correct in case the event is raised off the test's
            // thread.
            support.Changed += () => Interlocked.Increment(ref changes);
            // A null result from StartAsync means the start was accepted. The tunnel then comes up
            // in the background.
            Assert.Null(await support.StartAsync(RemoteSupportOrigin.Admin, 7));
            for (var i = 0; i < 150 && support.State != RemoteSupportState.Active; i++)
            {
                // Falling back to Off means the session failed, and LastMessage gives the reason.
                // The wait lasts at most 150 × 100 ms = 15 s.
                Assert.True(support.State != RemoteSupportState.Off, support.LastMessage);
                await Task.Delay(100);
            }
            Assert.Equal(RemoteSupportState.Active, support.State);
            Assert.True(support.EndsAt > DateTime.Now.AddHours(2));

            await support.StopAsync("Готово.", 7);
            Assert.Equal(RemoteSupportState.Off, support.State);
            Assert.Equal("Готово.", support.LastMessage);
            // At least three change events are expected across starting, becoming active and
            // stopping.
            Assert.True(changes >= 3);
        }
        finally
        {
            // Kill(true) also ends any child processes sshd started.
            if (relay is { HasExited: false }) relay.Kill(true);
            relay?.Dispose();
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task Start_RefusesStratusUnlessUnattendedIsAllowedAndNeedsARelay()
    {
        var folder = Directory.CreateTempSubdirectory("zv-support-").FullName;
        try
        {
            var settings = new Settings();
            using var support = new RemoteSupport(settings, null, new SystemClock(), NullLogger<RemoteSupport>.Instance, folder);
            // A non-null result is the refusal message, given while unattended starts are not
            // allowed.
            Assert.NotNull(await support.StartAsync(RemoteSupportOrigin.Stratus, 0));
            await support.SetAllowFromStratusAsync(true, 7);
            Assert.True(await support.AllowFromStratusAsync());
            // Allowed now, but no relay is set: it says so and stays off.
            if (RemoteSupportCommand.FindSsh() is not null)
                Assert.Contains("Релејот", await support.StartAsync(RemoteSupportOrigin.Stratus, 0));
            Assert.Equal(RemoteSupportState.Off, support.State);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// Binding to port 0 lets the operating system pick a free port. The listener is disposed on
    /// return, so sshd can bind that port.
    /// </summary>
    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// A connection succeeds only once something is listening on the port. Refusal shows up as a
    /// SocketException.
    /// </summary>
    private static bool Listening(int port)
    {
        try
        {
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>
    /// Waits for the program to exit and fails the test on a non-zero exit code.
    /// </summary>
    private static async Task Run(string program, params string[] arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false })!;
        await process.WaitForExitAsync();
        Assert.Equal(0, process.ExitCode);
    }
}
