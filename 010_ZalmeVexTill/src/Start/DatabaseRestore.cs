namespace ZalmeVex.Till;

/// <summary>
/// A restored database is parked beside the real one (<see cref="PendingFile"/>) while the till
/// runs, and put in place at the next start, before anything opens the database.
/// </summary>
public static class DatabaseRestore
{
    /// <summary>Where a restore parks the database that replaces <paramref name="databaseFile"/>.</summary>
    public static string PendingFile(string databaseFile) => databaseFile + ".restore";

    /// <summary>Whether a restored database waits to be put in place.</summary>
    public static bool HasPending(string databaseFile) => File.Exists(PendingFile(databaseFile));

    /// <summary>
    /// Moves the current database (with its -wal and -shm files) into <paramref name="backupFolder"/>
    /// and the parked one into its place. Returns the path the replaced database now has; empty when
    /// there was none.
    /// </summary>
    public static string ApplyPending(string databaseFile, string backupFolder, DateTime now)
    {
        var pending = PendingFile(databaseFile);
        var replaced = string.Empty;
        if (File.Exists(databaseFile))
        {
            Directory.CreateDirectory(backupFolder);
            replaced = Path.Combine(backupFolder,
                $"{Path.GetFileNameWithoutExtension(databaseFile)}-before-restore-{now:yyyyMMdd-HHmmss}{Path.GetExtension(databaseFile)}");
            File.Move(databaseFile, replaced, overwrite: true);
            foreach (var suffix in new[] { "-wal", "-shm" })
            {
                if (File.Exists(databaseFile + suffix)) File.Move(databaseFile + suffix, replaced + suffix, overwrite: true);
            }
        }
        // A parked copy carries no journal of its own: a stale one beside it would be replayed into it.
        foreach (var suffix in new[] { "-wal", "-shm" })
        {
            if (File.Exists(databaseFile + suffix)) File.Delete(databaseFile + suffix);
        }
        File.Move(pending, databaseFile);
        return replaced;
    }
}
