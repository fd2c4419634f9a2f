namespace ZalmeVex.Data;

/// <summary>
/// SQL fragments for the cash in the drawer, the same rounding as CashRounding.ToCash.
/// </summary>
public static class CashSql
{
    /// <summary>
    /// The cash a payment column leaves in the drawer: rounded to whole denars as
    /// FiscalRounding.ToWholeDenars rounds (half a denar up) when wholeDenars is on, else the
    /// column as it is. column is an SQL expression of minor units.
    /// </summary>
    public static string Drawer(string column, bool wholeDenars) =>
        wholeDenars
            ? $"(({column}) / 100 * 100 + CASE WHEN ({column}) % 100 >= 50 THEN 100 ELSE 0 END)"
            : column;
}
