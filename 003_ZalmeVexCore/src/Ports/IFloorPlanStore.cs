namespace ZalmeVex.Core.Ports;

/// <summary>
/// The back office's floor plan design (DEV TABLES.BIN): a section with its
/// image and placed tables (TABLES.XML v2.0.3), the table types, and the
/// decorative objects of a section (OBJECTS.LST) — each reached through its
/// section. Local projection; Stratus is the origin of truth. Port.
/// </summary>
public interface IFloorPlanStore
{
    /// <summary>
    /// Section with its image and capacity, or null when unknown.
    /// </summary>
    Task<FloorSection?> GetSectionAsync(
        Guid sectionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Placed tables of one section, placed ones first (position x,y, then
    /// name)—as the Setting|Floor query fetches them.
    /// </summary>
    Task<IReadOnlyList<FloorTable>> GetTablesAsync(
        Guid sectionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Stores the section's image with its dimensions — floor image upload
    /// through DEV TABLES.BIN.
    /// </summary>
    Task SetSectionImageAsync(
        Guid sectionId, string imageFile, int width, int height,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Stores the table's placement on its section: room x/y, rotation,
    /// visibility and—when the table has none—the API's shape code (a link
    /// to the type wins in the chart); placing also creates the table's
    /// default bill.
    /// </summary>
    Task SavePlacementAsync(FloorTable table, CancellationToken cancellationToken = default);

    /// <summary>
    /// Table types with their pictures, ordered by code.
    /// </summary>
    Task<IReadOnlyList<TableType>> GetTypesAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Inserts or updates a table type by Code (UpdateTableType).
    /// </summary>
    Task<TableType> SaveTypeAsync(TableType type, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes a table type (DeleteTableType) from both the projection and
    /// Stratus.
    /// </summary>
    Task DeleteTypeAsync(Guid typeId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Decorative objects of one section (DecorativesOfSection).
    /// </summary>
    Task<IReadOnlyList<FloorObject>> GetObjectsAsync(
        Guid sectionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Inserts or updates an object by Code (UpdateDecorativeObject).
    /// </summary>
    Task<FloorObject> SaveObjectAsync(
        FloorObject floorObject, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes an object (DeleteDecorativeObject) from both the projection
    /// and Stratus.
    /// </summary>
    Task DeleteObjectAsync(Guid objectId, CancellationToken cancellationToken = default);
}
