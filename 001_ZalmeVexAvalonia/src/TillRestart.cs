using System.Diagnostics;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using ZalmeVex.Data;
using ZalmeVex.Till;
using Serilog;

namespace ZalmeVex.Avalonia;

/// <summary>
/// Restarts the till, also into or out of training.
/// </summary>
public static class TillRestart
{
    /// <summary>
    /// Lives under the data root, so a development copy and a real till each keep their own file.
    /// </summary>
    private static string NextStartFile => Path.Combine(AppPaths.Root, "next-start.args");

    // Under systemd the service manager starts the till again; the arguments wait in a file.
    private static bool UnderSystemd => OperatingSystem.IsLinux()
        && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("INVOCATION_ID"));

    /// <summary>
    /// When set, a restart is passed to it instead of ending the process.
    /// </summary>
    internal static Action<bool> Intercept { get; set; }

    public static void Restart(bool training = false)
    {
        if (Intercept is { } intercept)
        {
            intercept(training);
            return;
        }
        Log.Information("Restarting the till ({Arguments})", TrainingCopy.RestartArguments(training));
        // Under systemd, starting a new process would race the manager's own restart, so the
        // arguments are left for the next start instead.
        if (UnderSystemd)
            File.WriteAllText(NextStartFile, TrainingCopy.RestartArguments(training));
        else
            Process.Start(TrainingCopy.RestartInfo(training, null));
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown(0);
    }

    /// <summary>The arguments of this start plus those a restart left behind, once.</summary>
    public static string[] WithNextStart(string[] args)
    {
        try
        {
            if (!File.Exists(NextStartFile)) return args;
            // Split on single spaces, so an argument that contains a space does not survive the
            // round trip.
            var saved = File.ReadAllText(NextStartFile).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Deleted before use so the arguments apply to one start only, even if that start
            // fails.
            File.Delete(NextStartFile);
            var all = new List<string>();
            all.AddRange(args);
            // An argument given again on this start, in any case, is not added a second time.
            all.AddRange(saved.Where(a => !args.Contains(a, StringComparer.OrdinalIgnoreCase)));
            return all.ToArray();
        }
        catch (IOException)
        {
            // An unreadable file starts the till with its plain arguments rather than stopping it.
            return args;
        }
    }
}
