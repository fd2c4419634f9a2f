using System.Collections.Concurrent;
using System.Globalization;
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ZalmeVex.Core.Licensing;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Stratus;

namespace ZalmeVex.Till;

/// <summary>How the backup page colours its state band.</summary>
public enum BackupTone
{
    Good,
    Warning,
    Problem,
}

/// <summary>What the backup page shows: the settings, the copies on this till and their state.</summary>
public sealed record BackupShown(string Hour, string Folder, bool ToStratus, bool StratusPossible, int Keep,
    IReadOnlyList<BackupFile> Copies, string State, BackupTone Tone);

/// <summary>
/// The backup settings (the daily hour, the extra folder or USB, Stratus, how many copies are
/// kept) and the page's checks and work: a copy now, the check of a copy.
/// </summary>
public sealed class BackupRules(DatabaseBackup backup, ISettingsStore settings, IClock clock, BackupWorker? worker)
{
    public const string HourKey = "backup.hour";
    public const string FolderKey = "backup.folder";
    public const string StratusKey = "backup.stratus";
    public const string KeepKey = "backup.keep";

    /// <summary>A newest copy older than this shows as a warning.</summary>
    private static readonly TimeSpan Stale = TimeSpan.FromDays(2);

    public async Task<BackupShown> LoadAsync()
    {
        var hour = await settings.GetAsync(HourKey).ConfigureAwait(false) ?? string.Empty;
        var folder = await settings.GetAsync(FolderKey).ConfigureAwait(false) ?? string.Empty;
        var toStratus = await settings.GetBoolAsync(StratusKey).ConfigureAwait(false);
        var keep = await KeepAsync(settings).ConfigureAwait(false);
        backup.Keep = keep;
        var copies = backup.List();
        var (state, tone) = StateOf(copies, folder, clock.Now);
        return new BackupShown(hour, folder, toStratus, worker?.StratusPossible == true, keep, copies, state, tone);
    }

    /// <summary>How many copies are kept (14 unless set).</summary>
    internal static async Task<int> KeepAsync(ISettingsStore settings) =>
        int.TryParse(await settings.GetAsync(KeepKey).ConfigureAwait(false), NumberStyles.None, CultureInfo.InvariantCulture, out var keep)
            && keep > 0 ? keep : 14;

    private static (string, BackupTone) StateOf(IReadOnlyList<BackupFile> copies, string folder, DateTime now)
    {
        if (copies.Count == 0) return ("Касата сè уште нема резервна копија.", BackupTone.Problem);
        var newest = copies[0];
        var text = $"Последна копија: {newest.WrittenAt.ToString("d.M.yyyy HH:mm", CultureInfo.InvariantCulture)} ({ReasonText(newest.Reason)}).";
        if (now - newest.WrittenAt > Stale) return (text + " Постара е од два дена.", BackupTone.Warning);
        if (folder.Length > 0 && !Directory.Exists(folder))
            return (text + $" Папката {folder} сега не е достапна.", BackupTone.Warning);
        return (text, BackupTone.Good);
    }

    /// <summary>Checks and saves the settings; false when something was refused.</summary>
    public async Task<bool> SaveAsync(object owner, ITillDialogs dialogs, string hour, string folder, bool toStratus, int keep)
    {
        hour = hour.Trim();
        folder = folder.Trim();
        if (hour.Length > 0 && !TimeOnly.TryParseExact(hour, ["H:mm", "HH:mm"], CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
        {
            await dialogs.InformAsync(owner, "Часот се пишува како 04:00.").ConfigureAwait(false);
            return false;
        }
        if (folder.Length > 0)
        {
            try
            {
                Directory.CreateDirectory(folder);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                await dialogs.InformAsync(owner, $"Во папката {folder} не може да се пишува: {ex.Message}").ConfigureAwait(false);
                return false;
            }
            if (DatabaseBackup.IsSameDrive(folder, AppPaths.Root) && !await dialogs.AskAsync(owner,
                    "Папката е на истиот диск како касата: ако дискот откаже, ќе ги нема и копиите. Да се зачува сепак?",
                    "Зачувај"))
                return false;
        }
        keep = Math.Clamp(keep, 1, 365);
        await settings.SetAsync(HourKey, hour);
        await settings.SetAsync(FolderKey, folder);
        await settings.SetAsync(StratusKey, toStratus ? "1" : "0");
        await settings.SetAsync(KeepKey, keep.ToString(CultureInfo.InvariantCulture));
        backup.Keep = keep;
        dialogs.Toast(owner, "Зачувано.");
        return true;
    }

    /// <summary>Takes a copy now and checks it; true when one was made.</summary>
    public async Task<bool> NowAsync(object owner, ITillDialogs dialogs)
    {
        string? path;
        BackupCheck check;
        // The awaits stay on the caller's thread: the busy box and the messages are the page's.
        using (dialogs.Busy(owner, "Се прави копија…"))
        {
            path = await backup.NowAsync(clock.Now);
            if (path is null)
            {
                await dialogs.InformAsync(owner, "Копијата не успеа: погледни го дневникот.").ConfigureAwait(false);
                return false;
            }
            if (worker is not null) await worker.CopyOutAsync(path);
            check = await DatabaseBackup.VerifyAsync(path);
        }
        await dialogs.InformAsync(owner, check.Ok
            ? $"Копијата е направена и проверена: {Path.GetFileName(path)}, {check.Bills} сметки."
            : $"Копијата е направена, но не се отвора: {check.Error}").ConfigureAwait(false);
        return true;
    }

    /// <summary>Opens a copy apart from the till's database and says what it holds.</summary>
    public static async Task CheckAsync(object owner, ITillDialogs dialogs, BackupFile? file)
    {
        if (file is null)
        {
            await dialogs.InformAsync(owner, "Прво избери копија од листата.").ConfigureAwait(false);
            return;
        }
        var check = await DatabaseBackup.VerifyAsync(file.Path);
        await dialogs.InformAsync(owner, Describe(check)).ConfigureAwait(false);
    }

    internal static string Describe(BackupCheck check) => check.Ok
        ? $"Копијата е добра: верзија {check.SchemaVersion}, {check.Bills} сметки, {check.OpenBills} отворени"
          + (check.LastClosedAt is { } last ? $", последна затворена {last.ToString("d.M.yyyy HH:mm", CultureInfo.InvariantCulture)}." : ".")
        : $"Копијата не се отвора: {check.Error}";

    /// <summary>Why a copy was taken, in words.</summary>
    public static string ReasonText(string reason) => reason switch
    {
        "manual" => "рачно",
        "daily" => "секој ден",
        "z" => "по Z извештај",
        "start" => "при старт",
        _ when reason.StartsWith("upgrade-from-", StringComparison.Ordinal) => "пред надградба",
        _ => reason,
    };

    public static string Megabytes(long bytes) =>
        (bytes / 1024d / 1024d).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
}

/// <summary>
/// The backups' background work: the daily copy at the set hour, and every copy the till takes
/// (daily, after a Z report, before an upgrade, by hand) packed into the extra folder or USB, and
/// sent to Stratus when the page asks and the licence allows (<see cref="Feature.BackupToStratus"/>).
/// </summary>
public sealed class BackupWorker : BackgroundService
{
    private readonly DatabaseBackup _backup;
    private readonly ISettingsStore _settings;
    private readonly IClock _clock;
    private readonly StratusOptions? _stratus;
    private readonly ILogger<BackupWorker>? _log;
    private readonly StratusClient? _client;
    private readonly EditionService? _edition;
    private readonly Channel<string> _written = Channel.CreateUnbounded<string>();
    // The page's "copy now" copies out at once and its copy also comes through Written: each goes out once.
    private readonly ConcurrentDictionary<string, Lazy<Task<string?>>> _copiedOut = new();

    public BackupWorker(DatabaseBackup backup, ISettingsStore settings, IClock clock, StratusOptions? stratus = null,
        ILogger<BackupWorker>? log = null, StratusClient? client = null, EditionService? edition = null)
    {
        _client = client;
        _edition = edition;
        _backup = backup;
        _settings = settings;
        _clock = clock;
        _stratus = stratus;
        _log = log;
        _backup.Written += path => _written.Writer.TryWrite(path);
    }

    /// <summary>Whether this till has Stratus to send copies to, and a licence that lets it.</summary>
    public bool StratusPossible => _stratus?.IsConfigured == true && _edition?.Allows(Feature.BackupToStratus) == true;

    /// <summary>The daily copy, once the set hour has passed today; returns its path when one was taken.</summary>
    public async Task<string?> DailyAsync(CancellationToken cancellationToken = default)
    {
        var hour = await _settings.GetAsync(BackupRules.HourKey, cancellationToken).ConfigureAwait(false);
        if (!TimeOnly.TryParseExact(hour?.Trim(), ["H:mm", "HH:mm"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var at))
            return null;
        var now = _clock.Now;
        if (TimeOnly.FromDateTime(now) < at) return null;
        _backup.Keep = await BackupRules.KeepAsync(_settings).ConfigureAwait(false);
        return await _backup.AtHourAsync(now, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Packs a copy into the extra folder, when one is set, and sends it to Stratus when asked; returns where it went in the folder.</summary>
    public Task<string?> CopyOutAsync(string path, CancellationToken cancellationToken = default)
        => _copiedOut.GetOrAdd(path, _ => new(() => CopyOutOnceAsync(path, cancellationToken))).Value;

    private async Task<string?> CopyOutOnceAsync(string path, CancellationToken cancellationToken)
    {
        await SendAsync(path, cancellationToken).ConfigureAwait(false);
        var folder = (await _settings.GetAsync(BackupRules.FolderKey, cancellationToken).ConfigureAwait(false))?.Trim();
        if (string.IsNullOrEmpty(folder) || !File.Exists(path)) return null;
        try
        {
            return await DatabaseBackup.CopyPackedAsync(path, folder, await BackupRules.KeepAsync(_settings).ConfigureAwait(false),
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log?.LogWarning(ex, "Backup not copied to {Folder}", folder);
            return null;
        }
    }

    /// <summary>Sends the copy to Stratus when the page's box is on and the till may; a failure only logs.</summary>
    private async Task SendAsync(string path, CancellationToken cancellationToken)
    {
        if (!StratusPossible || _client is null || !File.Exists(path)
            || !await _settings.GetBoolAsync(BackupRules.StratusKey, false, cancellationToken).ConfigureAwait(false))
            return;
        var sent = await _client.PutBackupAsync(Path.GetFileName(path), await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false),
            cancellationToken).ConfigureAwait(false);
        if (sent is not { Success: true }) _log?.LogWarning("Backup {File} not sent to Stratus: {Why}", Path.GetFileName(path), _client.LastError);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await _backup.AtStartAsync(_clock.Now, stoppingToken).ConfigureAwait(false);
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await DailyAsync(stoppingToken).ConfigureAwait(false);
                    while (_written.Reader.TryRead(out var path)) await CopyOutAsync(path, stoppingToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _log?.LogWarning(ex, "Backup round failed");
                }
                using var minute = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                minute.CancelAfter(TimeSpan.FromMinutes(1));
                try
                {
                    await _written.Reader.WaitToReadAsync(minute.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
                {
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }
}
