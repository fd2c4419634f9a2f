namespace ZalmeVex.Core.Ports;

/// <summary>
/// Rezultat od pisuvaška komanda: zbir pogodeni redovi + (opcionalno,
/// OUTPUT INSERTED.*) vrateni redovi.
/// </summary>
public sealed record DbCommandResult(
    int AffectedRows,
    DbResult? Rows = null);
