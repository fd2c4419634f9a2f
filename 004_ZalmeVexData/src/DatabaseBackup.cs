using ZalmeVex.Core.Ports;
using Microsoft.Extensions.Logging;

namespace ZalmeVex.Data;

/// <summary>Резервни копия на локалната база — файлове <c>zalmevex-YYYYMMdd-HHmmss-&lt;reason&gt;.db</c> в папката от настройките.</summary>
public sealed class DatabaseBackup
{
    // Резервите, създадени при качване към нова версия, не се трият при почистването — това е копието,
    // към което се връща при неуспех.
    private const string KeptForever = "-upgrade-from-";
    private readonly IDbBridge _bridge;
    private readonly string _folder;
    private readonly ILogger<DatabaseBackup>? _log;

    public DatabaseBackup(IDbBridge bridge, string folder, ILogger<DatabaseBackup>? log = null)
    {
        _bridge = bridge;
        _folder = folder;
        _log = log;
    }

    /// <summary>Колко последни резервни копия се пазят; по-старите се трият.</summary>
    public int Keep { get; set; } = 14;

    /// <summary>Папката с резервните копия.</summary>
    public string Folder => _folder;

    /// <summary>Резервното копие е готово — подава пътя му.</summary>
    public event Action<string>? Written;

    /// <summary>Ръчно резервно копие „сега“.</summary>
    public Task<string?> NowAsync(DateTime now, CancellationToken cancellationToken = default)
        => RunAsync("manual", now, cancellationToken);

    /// <summary>Дневен бекъп — не повече от един на ден.</summary>
    public Task<string?> AtHourAsync(DateTime now, CancellationToken cancellationToken = default)
    {
        // Папката може да е недостижима — например изключен мрежов дял.
        try
        {
            // One daily copy per calendar day: any file with today's date and the "daily" suffix,
            // whatever its time, skips the run and returns null.
            if (Directory.Exists(_folder) &&
                Directory.EnumerateFiles(_folder, $"zalmevex-{now:yyyyMMdd}-*-daily.db").Any())
            {
                return Task.FromResult<string?>(null);
            }
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            _log?.LogWarning(x, "Папката за резервни копии не може да се прочита");
            return Task.FromResult<string?>(null);
        }

        return RunAsync("daily", now, cancellationToken);
    }

    /// <summary>Резервните копия от папката — от новите към старите.</summary>
    public IReadOnlyList<BackupFile> List()
    {
        try
        {
            if (!Directory.Exists(_folder))
            {
                return [];
            }

            return
            [
                .. Directory.EnumerateFiles(_folder, "zalmevex-*.db")
                    .Select(f => new FileInfo(f))
                    .OrderByDescending(f => f.Name, System.StringComparer.Ordinal)
                    .Select(f => new BackupFile(
                        f.FullName,
                        f.Name,
                        f.Length,
                        f.LastWriteTime,
                        ReasonOf(f.Name))),
            ];
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            _log?.LogWarning(x, "Папката за резервни копии не може да се прочита");
            return [];
        }
    }

    /// <summary>От името <c>zalmevex-&lt;дата&gt;-&lt;час&gt;-&lt;reason&gt;.db</c> вади причината.</summary>
    public static string ReasonOf(string fileName)
    {
        var name = Path.GetFileNameWithoutExtension(fileName);
        // For "x.db.gz" the extension removed is only ".gz", so the leftover ".db" is cut here
        // too.
        if (name.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
        {
            name = name[..^3]; // „….db.gz“ — причината идва след датата, а „.db“ е част от разширението
        }

        // Splitting into at most four parts keeps dashes inside the reason, e.g.
        // "zalmevex-20240101-120000-upgrade-from-7" gives "upgrade-from-7"; a name with fewer parts
        // yields an empty reason.
        var parts = name.Split('-', 4); // zalmevex, датата, часът, причината (с тирета)
        return parts.Length == 4 ? parts[3] : string.Empty;
    }

    /// <summary>Проверява резервно копие: отваря го отделно, брои сметките. „Направихме копие“ не е същото като „копието е добро“.</summary>
    public static async Task<BackupCheck> VerifyAsync(string path, CancellationToken cancellationToken = default)
    {
        string? temp = null;
        try
        {
            var openPath = path;
            if (path.EndsWith(".gz", StringComparison.OrdinalIgnoreCase))
            {
                // A compressed copy is unpacked to a uniquely named temporary file, because the
                // database must be opened from a plain file.
                temp = Path.Combine(Path.GetTempPath(), $"zalmevex-verify-{Guid.NewGuid():N}.db");
                await using (var packed = File.OpenRead(path))
                await using (var gzip = new System.IO.Compression.GZipStream(
                    packed, System.IO.Compression.CompressionMode.Decompress))
                await using (var unpacked = File.Create(temp))
                {
                    await gzip.CopyToAsync(unpacked, cancellationToken).ConfigureAwait(false);
                }

                openPath = temp;
            }

            await using var bridge = new LocalBridge(openPath);
            var version = await new MigrationRunner(bridge).GetSchemaVersionAsync(cancellationToken)
                .ConfigureAwait(false);
            // Any row whose status is not "Open" counts as a bill; the last closing time is null
            // when no row has one.
            var stats = (await bridge.QueryAsync(
                "SELECT (SELECT COUNT(*) FROM document WHERE status <> 'Open') AS bills,\r\n" +
                "       (SELECT COUNT(*) FROM document WHERE status = 'Open') AS open,\r\n" +
                "       (SELECT MAX(closed_at) FROM document) AS last;",
                null, cancellationToken).ConfigureAwait(false)).First;

            return new BackupCheck(
                true,
                version,
                (int)(stats.GetInt64("bills") ?? 0),
                (int)(stats.GetInt64("open") ?? 0),
                stats.GetDateTime("last"),
                null);
        }
        catch (Exception x) when (x is not OperationCanceledException)
        {
            return new BackupCheck(false, 0, 0, 0, null, x.Message);
        }
        finally
        {
            // The temporary file is removed even when the check fails; a file still locked is left
            // behind rather than failing the call.
            if (temp is not null)
            {
                try { File.Delete(temp); } catch (IOException) { }
            }
        }
    }

    /// <summary>Копира резервното копие като <c>.gz</c> в посочената папка; папката се създава, ако я няма.</summary>
    public static async Task<string> CopyPackedAsync(
        string backupPath, string folder, int keep, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(folder);
        var target = Path.Combine(folder, Path.GetFileName(backupPath) + ".gz");
        // An archive with the same name is not rewritten, so a repeated call only prunes.
        if (!File.Exists(target))
        {
            // Compression goes to a ".part" file that is renamed at the end, so an interrupted
            // copy never looks like a finished ".db.gz" archive.
            var temp = target + ".part";
            await using (var source = File.OpenRead(backupPath))
            await using (var packed = File.Create(temp))
            await using (var gzip = new System.IO.Compression.GZipStream(
                packed, System.IO.Compression.CompressionLevel.Optimal))
            {
                await source.CopyToAsync(gzip, cancellationToken).ConfigureAwait(false);
            }

            File.Move(temp, target, overwrite: true);
        }

        foreach (var old in Directory.EnumerateFiles(folder, "zalmevex-*.db.gz")
                     .Where(f => !Path.GetFileName(f).Contains(KeptForever, StringComparison.Ordinal))
                     .OrderByDescending(Path.GetFileName, StringComparer.Ordinal)
                     .Skip(Math.Max(1, keep)))
        {
            try { File.Delete(old); } catch (IOException) { }
        }

        return target;
    }

    public static bool IsSameDrive(string folder, string dataFolder)
    {
        try
        {
            // Compares path roots case-insensitively, so "C:\" and "c:\" count as the same drive.
            return string.Equals(
                Path.GetPathRoot(Path.GetFullPath(folder)),
                Path.GetPathRoot(Path.GetFullPath(dataFolder)),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            // Any path that cannot be resolved counts as a different drive.
            return false; // нечетим адрес
        }
    }

    /// <summary>Резервно копие след приключване на деня — „z“ във файла, та да се отличава от останалите бекъпи.</summary>
    public Task<string?> AfterClosureAsync(DateTime now, CancellationToken cancellationToken = default)
        => RunAsync("z", now, cancellationToken);

    /// <summary>Резервно копие преди качване към нова версия — с „-upgrade-from-N“ в името, та почистването да не го трие.</summary>
    public Task<string?> BeforeUpgradeAsync(int fromSchema, DateTime now, CancellationToken cancellationToken = default)
        => RunAsync($"upgrade-from-{fromSchema}", now, cancellationToken);

    /// <summary>Бекъп при първо отваряне на деня.</summary>
    public Task<string?> AtStartAsync(DateTime now, CancellationToken cancellationToken = default)
    {
        try
        {
            // Same once-per-day rule as the daily backup, keyed on the "start" suffix.
            if (Directory.Exists(_folder) &&
                Directory.EnumerateFiles(_folder, $"zalmevex-{now:yyyyMMdd}-*-start.db").Any())
            {
                return Task.FromResult<string?>(null);
            }
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            _log?.LogWarning(x, "Папката за резервни копии не може да се прочита");
            return Task.FromResult<string?>(null);
        }

        return RunAsync("start", now, cancellationToken);
    }

    private async Task<string?> RunAsync(string reason, DateTime now, CancellationToken cancellationToken)
    {
        try
        {
            Directory.CreateDirectory(_folder);

            // The name's date-time prefix makes ordinal name order equal time order, which both
            // pruning passes rely on; a second call in the same second with the same reason
            // returns the existing file instead of overwriting it.
            var path = Path.Combine(_folder, $"zalmevex-{now:yyyyMMdd}-{now:HHmmss}-{reason}.db");
            if (File.Exists(path))
            {
                return path;
            }

            // VACUUM INTO writes a consistent copy of the open database without closing it; the
            // target path is passed as a parameter, and the command fails if the file already
            // exists.
            await _bridge.ExecuteAsync(
                "VACUUM INTO @path;",
                new Dictionary<string, object?> { ["path"] = path },
                cancellationToken).ConfigureAwait(false);

            // Pruning runs only after a successful copy, so a failed backup never deletes older
            // ones.
            Prune();
            _log?.LogInformation("Резервна копија на базата: {Path}", path);
            Written?.Invoke(path);
            return path;
        }
        catch (Exception x) when (x is not OperationCanceledException)
        {
            _log?.LogError(x, "Резервната копија на базата не успеа");
            return null;
        }
    }

    /// <summary>Трие по-старите резервни копия, без тези преди качване към нова версия.</summary>
    private void Prune()
    {
        // Pre-upgrade copies are filtered out before counting, so they never take one of the Keep
        // slots and are never deleted here.
        foreach (var old in Directory.EnumerateFiles(_folder, "zalmevex-*.db")
                     .Where(f => !Path.GetFileName(f).Contains(KeptForever, StringComparison.Ordinal))
                     .OrderByDescending(Path.GetFileName, StringComparer.Ordinal)
                     .Skip(Math.Max(1, Keep))
                     .ToList())
        {
            try
            {
                File.Delete(old);
            }
            catch (Exception x) when (x is IOException or UnauthorizedAccessException)
            {
                _log?.LogWarning(x, "Стара резервна копија не може да се избрише: {File}", old);
            }
        }
    }
}
