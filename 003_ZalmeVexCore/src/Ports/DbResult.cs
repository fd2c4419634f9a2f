namespace ZalmeVex.Core.Ports;

/// <summary>
/// Single is null for zero rows and also for several rows; First is null only when there are no
/// rows.
/// </summary>
public sealed class DbResult
{
    /// <summary>
    /// One shared instance serves every empty result.
    /// </summary>
    public static readonly DbResult Empty = new(Array.Empty<DbRow>());

    public DbResult(IReadOnlyList<DbRow> rows)
    {
        Rows = rows;
    }

    public IReadOnlyList<DbRow> Rows { get; }
    public int Count => Rows.Count;

    /// <summary>Za query po točni ključ — 1 red ili null.</summary>
    public DbRow? Single => Rows.Count == 1 ? Rows[0] : null;

    /// <summary>Prv red ili null ako nema redovi.</summary>
    public DbRow? First => Rows.Count > 0 ? Rows[0] : null;
}
