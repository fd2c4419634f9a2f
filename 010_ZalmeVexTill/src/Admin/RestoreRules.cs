/*
 * Restores the till's database from a local file, plain or gzip-compressed, or from a Stratus
 * backup. The copy is unpacked into a uniquely named temp file and verified, and only after the
 * user confirms is it copied to the pending-restore path beside the database, to be put in place
 * on the next start. Failures are told through the dialogs and end as false or null; only I/O,
 * access and invalid-data errors are caught, so other exceptions still propagate. The temp file is
 * deleted on every path. ClientAsync signs in for both the copy list and the cloud branch of
 * RestoreAsync.
 */
using System.IO.Compression;
using ZalmeVex.Data;
using ZalmeVex.Stratus;

namespace ZalmeVex.Till;

/// <summary>
/// The restore page's checks and work: a copy from a file or USB (plain or <c>.db.gz</c>) or from
/// Stratus is opened apart and checked, and once confirmed parked beside the database; the next
/// start puts it in place (<see cref="DatabaseRestore"/>).
/// Its steps stay on the page's thread, where they ask and tell.
/// </summary>
public sealed class RestoreRules(string databaseFile, ITillDialogs dialogs)
{
    /// <summary>A client for the Stratus address and key typed on the page; null (and said why) when it cannot sign in.</summary>
    public async Task<StratusClient?> ClientAsync(object owner, string url, string key)
    {
        // Trimming keeps pasted whitespace from making a blank address or key look filled in.
        url = url.Trim();
        key = key.Trim();
        if (url.Length == 0 || key.Length == 0)
        {
            await dialogs.InformAsync(owner, "Упиши ја адресата на Stratus и клучот на касата.");
            return null;
        }
        // Only absolute http or https addresses pass; an address typed without a scheme is not
        // absolute and is refused.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http"))
        {
            await dialogs.InformAsync(owner, "Адресата на Stratus почнува со https://");
            return null;
        }
        // Plain http is allowed only when the typed address itself uses it.
        var options = new StratusOptions { BaseUrl = url, ApiKey = key, AllowHttp = uri.Scheme == "http" };
        // Each call builds a new HttpClient with a two-minute timeout.
        var client = new StratusClient(new HttpClient { Timeout = TimeSpan.FromMinutes(2) }, options);
        // Signing in here checks the address and key before the client is handed back; a null
        // reply is treated the same as a failed one.
        var token = await client.GetTokenAsync();
        if (token is not { Success: true })
        {
            await dialogs.InformAsync(owner, "Stratus не ја прифати касата: "
                + (token?.ErrorDescription is { Length: > 0 } why ? why : client.LastError));
            return null;
        }
        return client;
    }

    /// <summary>The copies Stratus holds, and a line saying how many.</summary>
    public static async Task<(IReadOnlyList<StratusBackupInfo> Copies, string Status)> ListAsync(StratusClient client)
    {
        var reply = await client.GetBackupsAsync().ConfigureAwait(false);
        if (reply is not { Success: true })
            return ([], "Stratus не одговори: " + (reply?.ErrorDescription is { Length: > 0 } why ? why : client.LastError));
        // An empty list still counts as success; only the status line differs.
        return (reply.Backups, reply.Backups.Count == 0 ? "Stratus нема копии за оваа продавница." : $"Најдени копии: {reply.Backups.Count}.");
    }

    /// <summary>
    /// Checks the chosen copy (the file first, else the Stratus copy) and, once confirmed, parks it
    /// for the next start. True when a copy waits to be put in place.
    /// </summary>
    public async Task<bool> RestoreAsync(object owner, string file, StratusBackupInfo? cloud, string url, string key,
        Action<string> status)
    {
        file = file.Trim();
        // A GUID in the name keeps this temp file from clashing with any other.
        var temp = Path.Combine(Path.GetTempPath(), $"zalmevex-restore-{Guid.NewGuid():N}.db");
        try
        {
            // A typed file takes precedence over a chosen Stratus copy.
            if (file.Length > 0)
            {
                if (!File.Exists(file))
                {
                    await dialogs.InformAsync(owner, $"Датотеката {file} не постои.");
                    return false;
                }
                status("Се отпакува копијата…");
                // Decompression is chosen only by a case-insensitive .gz ending on the path.
                await UnpackAsync(File.OpenRead(file), file.EndsWith(".gz", StringComparison.OrdinalIgnoreCase), temp);
            }
            else if (cloud is not null)
            {
                var client = await ClientAsync(owner, url, key);
                if (client is null) return false;
                status("Се презема копијата од Stratus…");
                var reply = await client.GetBackupAsync(cloud);
                // A reply with empty content counts as a failure even when Success is set.
                if (reply is not { Success: true } || reply.Content.Length == 0)
                {
                    await dialogs.InformAsync(owner, "Stratus не ја даде копијата: "
                        + (reply?.ErrorDescription is { Length: > 0 } why ? why : client.LastError));
                    return false;
                }
                byte[] bytes;
                try
                {
                    // The content arrives as base64; text that does not decode is reported as a
                    // damaged copy.
                    bytes = Convert.FromBase64String(reply.Content);
                }
                catch (FormatException)
                {
                    await dialogs.InformAsync(owner, "Копијата од Stratus е оштетена.");
                    return false;
                }
                // For Stratus copies the backup's name decides whether to decompress.
                await UnpackAsync(new MemoryStream(bytes), cloud.Name.EndsWith(".gz", StringComparison.OrdinalIgnoreCase), temp)
                    ;
            }
            else
            {
                await dialogs.InformAsync(owner, "Избери датотека или копија од Stratus.");
                return false;
            }

            status("Се проверува копијата…");
            var check = await DatabaseBackup.VerifyAsync(temp);
            // A copy that opens but reports a schema version below 1 is rejected; with no error
            // text the message reports that there is no version.
            if (!check.Ok || check.SchemaVersion < 1)
            {
                status(string.Empty);
                await dialogs.InformAsync(owner, "Ова не е добра копија на касата: " + (check.Error ?? "нема верзија."));
                return false;
            }
            // A copy whose schema is newer than this build's migrations can handle is refused
            // until the till is upgraded.
            if (check.SchemaVersion > MigrationRunner.NewestVersion)
            {
                status(string.Empty);
                await dialogs.InformAsync(owner, $"Копијата е од понова верзија ({check.SchemaVersion}): прво надгради ја касата.")
                    ;
                return false;
            }
            status(BackupRules.Describe(check));
            // Declining leaves nothing parked, and the temp file is still deleted.
            if (!await dialogs.AskAsync(owner, BackupRules.Describe(check) + "\nКасата ќе продолжи со оваа база по повторното "
                    + "пуштање; сегашната база останува меѓу резервните копии. Да се врати?", "Врати", danger: true))
                return false;
            // The database folder is created if it is missing, so the copy has somewhere to go.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databaseFile))!);
            // Overwriting replaces any earlier pending copy, so only the last confirmed copy is
            // put in place.
            File.Copy(temp, DatabaseRestore.PendingFile(databaseFile), overwrite: true);
            await dialogs.InformAsync(owner, "Копијата е подготвена: ќе се врати кога касата ќе се пушти одново.");
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // This covers unreadable files, denied access and bad gzip data.
            await dialogs.InformAsync(owner, "Копијата не може да се прочита: " + ex.Message);
            return false;
        }
        finally
        {
            // This runs on success as well, since the parked copy is separate; a failed delete is
            // ignored.
            try { File.Delete(temp); } catch (IOException) { }
        }
    }

    private static async Task UnpackAsync(Stream source, bool packed, string target)
    {
        // The source stream is owned here and disposed with the output once copying ends.
        await using (source)
        await using (var output = File.Create(target))
        {
            if (packed)
            {
                await using var gzip = new GZipStream(source, CompressionMode.Decompress);
                await gzip.CopyToAsync(output).ConfigureAwait(false);
            }
            else
            {
                await source.CopyToAsync(output).ConfigureAwait(false);
            }
        }
    }
}
