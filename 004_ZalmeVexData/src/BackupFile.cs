namespace ZalmeVex.Data;

/// <summary>
/// One backup file in the backup folder, as DatabaseBackup.List finds it; Reason is the part of
/// the name after the date and time ("daily", "manual", "upgrade-from-7" …).
/// </summary>
public sealed record BackupFile(string Path, string Name, long Size, DateTime WrittenAt, string Reason);
