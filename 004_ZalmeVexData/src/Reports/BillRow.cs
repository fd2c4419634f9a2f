using ZalmeVex.Core.Domain;

namespace ZalmeVex.Data.Reports;

/// <summary>Uma linha da listagem de faturação do dia — uma conta fechada ou uma venda anulada.</summary>
/// <param name="Kind">"Void" marca uma venda anulada.</param>
public readonly record struct BillRow(
    Guid Id,
    string Kind,
    int Number,
    string FiscalMode,
    string TableName,
    string UserName,
    Money Total,
    DateTime? ClosedAt)
{
    /// <summary>
    /// Exact, case-sensitive match on "Void"; any other spelling or casing counts as a closed bill.
    /// </summary>
    public bool IsVoid => Kind == "Void";
}
