namespace ZalmeVex.Core.Ports;

/// <summary>
/// T-SQL direktna ili WriteProc komanda. Sql je:
/// `INSERT...OUTPUT INSERTED.*`, `UPDATE...OUTPUT INSERTED.*`,
/// ili WriteProc ExecuteSql-proc povik (`EXEC dbo.WriteProc N'GUID', @P0, ...`).
/// MustAffect — opcioi assert na zbir pogodeni redovi (NULL = bez provera).
/// </summary>
public sealed record DbCommand(
    string Sql,
    IReadOnlyDictionary<string, object?>? Parameters = null,
    bool ReturnsRows = false,
    int? MustAffect = null);
