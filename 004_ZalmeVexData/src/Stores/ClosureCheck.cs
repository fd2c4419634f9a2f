/*
 * Finds the most recent business date before today that has a closed fiscal document but no
 * fiscal_closure row. Today comes from BusinessDay applied to the clock, and the query returns at
 * most that single date.
 */
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Data.Stores;

/// <summary>«Внимание пред Z».</summary>
public sealed class ClosureCheck
{
    private readonly IDbBridge _bridge;
    private readonly BusinessDay _businessDay;
    private readonly IClock _clock;

    public ClosureCheck(IDbBridge bridge, BusinessDay businessDay, IClock clock)
    {
        _bridge = bridge;
        _businessDay = businessDay;
        _clock = clock;
    }

    /// <summary>
    /// Најновиот ден пред денешниот работен ден со затворен фискален документ без Z-извештај;
    /// null ако таков ден нема.
    /// </summary>
    public async Task<DateOnly?> MissingZReportAsync(CancellationToken cancellationToken = default)
    {
        // Today is derived from the business-day rule, not the calendar date of the clock.
        var today = _businessDay.DateOf(_clock.Now);
        var sql =
            """
            SELECT d.business_date AS day
              FROM document d
             WHERE d.status = 'Closed' AND d.fiscal_mode = 'Fiscal' AND d.business_date < @today
               AND NOT EXISTS (SELECT 1 FROM fiscal_closure c WHERE c.business_date = d.business_date)
             ORDER BY d.business_date DESC
             LIMIT 1;
            """;
        var result = await _bridge.QueryAsync(sql, new Dictionary<string, object?> { ["today"] = today }, cancellationToken)
            .ConfigureAwait(false);
        var text = result.First?.GetString("day");
        // No matching row and an unparseable stored date both give null.
        return text != null && DateOnly.TryParse(text, out var day) ? day : null;
    }
}
