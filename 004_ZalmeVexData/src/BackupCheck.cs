namespace ZalmeVex.Data;

/// <summary>
/// What DatabaseBackup.VerifyAsync found in a backup: whether it opened, its schema version, how
/// many bills it holds and how many of them are open, and when the last one was closed. Error is
/// the reason a copy that did not open was refused.
/// </summary>
public sealed record BackupCheck(bool Ok, int SchemaVersion, int Bills, int OpenBills, DateTime? LastClosedAt, string? Error);
