namespace ZalmeVex.Core.Ports;

/// <summary>
/// Exports and imports the whole floor DESIGN (tables.bin TABLES.XML +
/// MASK.BMP, including the fixed bills' amounts) and queues a floor plan
/// sync when the export differs from the last queued one—floor_files.dat
/// keeps one hash. Port.
/// </summary>
public interface IFloorBackupStore
{
    /// <summary>
    /// Reads everything under the current version, at the moment of the
    /// call (the two base images are a DOM reference, not a copy).
    /// </summary>
    Task<FloorBackup> ExportAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Queues a floor plan sync unless the design ends to the same bytes
    /// as the last queued one; returns whether a sync was queued.
    /// </summary>
    Task<bool> QueueIfChangedAsync(DateTime at, CancellationToken cancellationToken = default);

    /// <summary>
    /// Replaces the whole design with the version's contents, with the
    /// export's foreign-key order (countries, types, sections, tables,
    /// objects). SomeOperations.ImportFloorBackup overload 1.
    /// </summary>
    Task ImportAsync(FloorBackup backup, int version, CancellationToken cancellationToken = default);
}
