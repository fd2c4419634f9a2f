using ZalmeVex.Core.Domain.Documents;

namespace ZalmeVex.Core.Ports;

/// <summary>
/// Allocation of the official series by kind and year. Within one slip series,
/// Flowcode numbering and fiscal slip numbering share one sequence.
/// Port—the app never names the database engine.
/// </summary>
public interface ISequenceService
{
    /// <summary>
    /// Returns the next number of the kind's series in the year of the first
    /// argument. The allocation is transactional—concurrent callers of the
    /// same series never receive the same number. Port—the infrastructure
    /// adapter upserts the row(s) with the configured get-number SQL
    /// (pos_schema.sql) inside its own transaction; no sequence row
    /// exists before the first allocation.
    /// </summary>
    Task<int> NextAsync(DocumentKind kind, int year, CancellationToken cancellationToken = default);
}
