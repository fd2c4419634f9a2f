namespace ZalmeVex.Core.Ports;

/// <summary>
/// The back office's floor plan editing users (DEV TABLES.BIN): sections
/// and tables by API pair, pushed to Stratus and projected locally like
/// the table notes—never queued. Port.
/// </summary>
public interface ITableConfigStore
{
    /// <summary>
    /// Whether any section already has this name
    /// (DataObjectBasedDatabaseAccess.HasSectionWith, name=?).
    /// </summary>
    Task<bool> NameIsTakenAsync(string name, CancellationToken cancellationToken = default);

    /// <summary>
    /// DataObjectBasedDatabaseAccess.AddSection: Stratus first, then the
    /// projection, both under one identity.
    /// </summary>
    Task<SectionInfo> CreateSectionAsync(string name, CancellationToken cancellationToken = default);

    /// <summary>
    /// RenameSection: rejected when another section already carries the
    /// name (the caller checks first).
    /// </summary>
    Task RenameSectionAsync(
        Guid sectionId, string name, CancellationToken cancellationToken = default);

    /// <summary>
    /// DataObjectBasedDatabaseAccess.DeleteTableSection: a section whose
    /// tables hold any bill on Stratus is refused (the false return, the
    /// reference's SECTIONCONTAINSUNSETTLEDTABLES) without this side
    /// asking; an empty one goes from both sides with its images. A
    /// section Stratus does not know is removed here alone.
    /// </summary>
    Task<bool> DeleteSectionAsync(Guid sectionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// DataObjectBasedDatabaseAccess.AddTable: the earliest-freed
    /// scale id (Flowcode's TableIdsContainer) on Stratus, the table at
    /// scale factor 1 and unplaced on the projection, its catalogue
    /// identity the section's. isFixed is DEV TABLES.BIN's "fixed" flag,
    /// the table's own fixedTable (the reference's TableData.isFixed()).
    /// </summary>
    Task<TableInfo> CreateAsync(
        Guid sectionId, string name, bool isFixed,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// DataObjectBasedDatabaseAccess.UpdateTable (Stratus_Tables.name):
    /// 40 codepoints after the reference's 20-character limiter.
    /// </summary>
    Task RenameAsync(
        Guid tableId, string name, CancellationToken cancellationToken = default);

    /// <summary>
    /// DataObjectBasedDatabaseAccess.DeleteTable: an occupied table is
    /// refused (the false return) without either side asking—the
    /// ownership answer comes first—and an unoccupied one is removed
    /// from both Stratus and the projection, with its images.
    /// </summary>
    Task<bool> DeleteAsync(
        Guid tableId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The reference's DeleteTable operation's failure arm
    /// (table.delTableRes=null): the row that was there before the
    /// delete went in as it was, because Stratus refused while the local
    /// rows went. The triple is what the translator still held.
    /// </summary>
    Task RestoreAsync(
        Guid tableId, Guid sectionId, string name, bool isFixed,
        CancellationToken cancellationToken = default);
}
