/*
 * Holds the schema version reached and the names of the migrations applied.
 */
namespace ZalmeVex.Data;

public sealed record MigrationReport(int SchemaVersion, IReadOnlyList<string> Applied);
