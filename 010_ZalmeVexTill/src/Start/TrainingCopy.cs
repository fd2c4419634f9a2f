using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;

namespace ZalmeVex.Till;

/// <summary>
/// Training: the till restarts on a copy of its database, made that business day, so staff can
/// practise without touching the real bills. The copy ends with its business day, or when an
/// administrator ends it; the next real start removes it.
/// </summary>
public static class TrainingCopy
{
    /// <summary>The argument that starts the till on the training copy.</summary>
    public const string Argument = "--training";

    private const string RestartArgument = "--restart";

    /// <summary>Beside the training copy: the business day it was made for.</summary>
    private static string DayFile => AppPaths.TrainingDatabaseFile + ".day";

    /// <summary>Whether this start opens the training copy.</summary>
    public static bool Decide(string[] args) => args.Contains(Argument, StringComparer.OrdinalIgnoreCase);

    /// <summary>The arguments a restart passes to the next start.</summary>
    public static string RestartArguments(bool training) => training ? $"{RestartArgument} {Argument}" : RestartArgument;

    /// <summary>
    /// How to start this program again, with the arguments of this start except the training and
    /// restart ones, plus <see cref="RestartArguments"/>. <paramref name="executable"/> replaces this
    /// process's program when given.
    /// </summary>
    public static ProcessStartInfo RestartInfo(bool training, string? executable)
    {
        var info = new ProcessStartInfo(executable ?? Environment.ProcessPath ?? "ZalmeVex") { UseShellExecute = false };
        // Started as "dotnet ZalmeVex.Avalonia.dll": the program is the host and the entry assembly its first argument.
        if (executable is null && Path.GetFileNameWithoutExtension(info.FileName) == "dotnet"
            && Assembly.GetEntryAssembly()?.Location is { Length: > 0 } entry)
            info.ArgumentList.Add(entry);
        foreach (var arg in Environment.GetCommandLineArgs().Skip(1))
        {
            if (!arg.Equals(Argument, StringComparison.OrdinalIgnoreCase) && !arg.Equals(RestartArgument, StringComparison.OrdinalIgnoreCase))
                info.ArgumentList.Add(arg);
        }
        foreach (var arg in RestartArguments(training).Split(' ')) info.ArgumentList.Add(arg);
        return info;
    }

    /// <summary>
    /// Asks, then makes the training copy of the till's database for today's business day. True
    /// when the till should restart into training.
    /// </summary>
    public static async Task<bool> StartAsync(object? owner, IServiceProvider services, ITillDialogs dialogs, UserInfo user)
    {
        if (!await dialogs.AskAsync(owner,
                "Касата ќе се рестартира во обука, на копија од денешните податоци. Сметките во обуката не се фискални и "
                + "не се бројат. Обуката завршува со работниот ден. Да се почне?", "Почни обука"))
            return false;
        var clock = services.GetRequiredService<IClock>();
        var day = services.GetRequiredService<BusinessDay>().DateOf(clock.Now);
        try
        {
            using var busy = dialogs.Busy(owner, "Се прави копија за обука…");
            await Task.Run(() => Copy(AppPaths.DatabaseFile, AppPaths.TrainingDatabaseFile));
            await File.WriteAllTextAsync(DayFile, day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException)
        {
            await dialogs.InformAsync(owner, "Копијата за обука не може да се направи:\n\n" + ex.Message);
            return false;
        }
        if (services.GetService<IAuditLog>() is { } audit)
            await audit.WriteAsync("training.start", userId: user.Id, data: new { day });
        return true;
    }

    /// <summary>Asks whether training should end; true when the till should restart for real.</summary>
    public static Task<bool> AskEndAsync(object? owner, ITillDialogs dialogs)
        => dialogs.AskAsync(owner,
            "Да заврши обуката? Касата ќе се рестартира и ќе работи вистински; сметките од обуката се бришат.",
            "Заврши обука");

    /// <summary>Whether the business day the training copy was made for is over (or unknown).</summary>
    public static bool Expired(BusinessDay businessDay, IClock clock)
    {
        try
        {
            return !DateOnly.TryParseExact(File.ReadAllText(DayFile).Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                       DateTimeStyles.None, out var day)
                   || businessDay.DateOf(clock.Now) != day;
        }
        catch (IOException)
        {
            return true;
        }
    }

    /// <summary>
    /// On a real start after training: removes the training copy and notes in the audit log that
    /// training ended. Nothing while training.
    /// </summary>
    public static async Task NoteEndedAsync(IServiceProvider services, bool training)
    {
        if (training || !File.Exists(AppPaths.TrainingDatabaseFile)) return;
        SqliteConnection.ClearAllPools();
        foreach (var file in new[] { AppPaths.TrainingDatabaseFile, AppPaths.TrainingDatabaseFile + "-wal",
                     AppPaths.TrainingDatabaseFile + "-shm", DayFile })
        {
            try { File.Delete(file); }
            catch (IOException ex)
            {
                services.GetService<ILoggerFactory>()?.CreateLogger(nameof(TrainingCopy))
                    .LogWarning(ex, "Training copy {File} not removed", file);
            }
        }
        if (services.GetService<IAuditLog>() is { } audit)
            await audit.WriteAsync("training.end");
    }

    /// <summary>A consistent copy of a live SQLite database, made through SQLite's backup.</summary>
    private static void Copy(string source, string target)
    {
        foreach (var file in new[] { target, target + "-wal", target + "-shm" })
            File.Delete(file);
        if (!File.Exists(source)) return;
        using var from = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = source, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        using var to = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = target, Pooling = false }.ToString());
        from.Open();
        to.Open();
        from.BackupDatabase(to);
    }
}
