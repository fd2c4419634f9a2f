namespace ZalmeVex.Core.Ports;

/// <summary>
/// Fresh primary keys for pos_documents. Port. In production a time-sorted
/// scheme (UUIDv7); tests substitute a sequential generator—pagination and
/// keyset comparisons depend on identifiers that sort by creation.
/// </summary>
public interface IIdGenerator
{
    /// <summary>
    /// Each call yields a fresh key that sorts after earlier ones, because pagination and keyset
    /// comparisons rely on creation order.
    /// </summary>
    Guid NewId();
}
