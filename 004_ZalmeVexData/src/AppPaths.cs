namespace ZalmeVex.Data;

/// <summary>
/// Where the till keeps its data: the database, the training copy, the pairing file of a second
/// till, backups, logs and pictures. Everything lives under <see cref="Root"/>.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// The data folder: ZALMEVEX_ROOT when it is set, else the shared folder of this computer
    /// (ProgramData on Windows, the user's local data folder elsewhere). Read on every call, so a
    /// root set at start-up is seen by everything after it.
    /// </summary>
    public static string Root =>
        Environment.GetEnvironmentVariable("ZALMEVEX_ROOT") is { Length: > 0 } root
            ? Path.GetFullPath(root)
            : Path.Combine(Environment.GetFolderPath(OperatingSystem.IsWindows()
                ? Environment.SpecialFolder.CommonApplicationData
                : Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "ZalmeVex");

    /// <summary>The per-user folder an older installation kept its data in.</summary>
    public static string LegacyRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalmeVex");

    /// <summary>The till's database.</summary>
    public static string DatabaseFile => Path.Combine(Root, "zalmevex.db");

    /// <summary>The database of a training copy, apart from the real one.</summary>
    public static string TrainingDatabaseFile => Path.Combine(Root, "zalmevex-training.db");

    /// <summary>The pairing file of a second till (ClientConfig).</summary>
    public static string ClientFile => Path.Combine(Root, "client.json");

    /// <summary>The database backups (DatabaseBackup).</summary>
    public static string BackupFolder => Path.Combine(Root, "backup");

    /// <summary>The daily log files.</summary>
    public static string LogsFolder => Path.Combine(Root, "logs");

    /// <summary>Product and button pictures.</summary>
    public static string ImagesFolder => Path.Combine(Root, "images");

    /// <summary>The shop's own pictures (the login picture).</summary>
    public static string BrandingFolder => Path.Combine(Root, "branding");

    /// <summary>The floor plan's pictures: section backgrounds and table types.</summary>
    public static string FloorFolder => Path.Combine(Root, "floor");

    private static IEnumerable<string> Folders =>
        [Root, BackupFolder, LogsFolder, ImagesFolder, BrandingFolder, FloorFolder];

    /// <summary>
    /// Moves an older installation's data into <see cref="Root"/> once: only when the legacy
    /// folder holds a database and the root holds none. Throws when a file cannot be moved, so the
    /// till does not start on an empty folder.
    /// </summary>
    public static void MoveFromLegacy()
    {
        var from = Path.GetFullPath(LegacyRoot);
        var to = Path.GetFullPath(Root);
        if (string.Equals(from, to, StringComparison.OrdinalIgnoreCase)
            || !File.Exists(Path.Combine(from, Path.GetFileName(DatabaseFile)))
            || File.Exists(DatabaseFile))
        {
            return;
        }

        Directory.CreateDirectory(to);
        foreach (var directory in Directory.EnumerateDirectories(from, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, directory)));
        }
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            File.Move(file, Path.Combine(to, Path.GetRelativePath(from, file)), overwrite: true);
        }
        Directory.Delete(from, recursive: true);
    }

    /// <summary>Creates the root and its folders where they are missing.</summary>
    public static void EnsureCreated()
    {
        foreach (var folder in Folders)
        {
            Directory.CreateDirectory(folder);
        }
    }

    /// <summary>
    /// Makes the data folders and their files writable for everyone who uses this computer's till:
    /// the Users group on Windows, the owner's group elsewhere.
    /// </summary>
    public static void ShareWithGroup()
    {
        if (OperatingSystem.IsWindows())
        {
            var info = new DirectoryInfo(Root);
            var acl = info.GetAccessControl();
            acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null),
                System.Security.AccessControl.FileSystemRights.Modify,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow));
            info.SetAccessControl(acl);
            return;
        }

        const UnixFileMode group = UnixFileMode.GroupRead | UnixFileMode.GroupWrite;
        foreach (var folder in Folders.Where(Directory.Exists))
        {
            File.SetUnixFileMode(folder, File.GetUnixFileMode(folder) | group | UnixFileMode.GroupExecute);
            foreach (var file in Directory.EnumerateFiles(folder))
            {
                File.SetUnixFileMode(file, File.GetUnixFileMode(file) | group);
            }
        }
    }
}
