using System.Reflection;
using System.Text.RegularExpressions;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;

namespace ZalmeVex.Data;

public sealed partial class MigrationRunner
{
    // Миграциите се вградени во собранието како ресурси: рунтајмот не бара посебни
    // датотеки. Името на ресурсот е целосно: "ZalmeVex.Data.Migrations.NNNN_name.sql".
    internal static IReadOnlyList<Migration> LoadMigrations()
    {
        var assembly = typeof(MigrationRunner).Assembly;
        var migrations = new List<Migration>();
        foreach (var resource in assembly.GetManifestResourceNames())
        {
            if (!resource.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
                continue;
            // "ZalmeVex.Data.Migrations.0002_codepage.sql" → "0002_codepage"
            var parts = resource.Split('.');
            // Takes the segment just before the extension, so a file name with its own dot, such
            // as "0003_a.b.sql", yields "b" and is skipped by the pattern check.
            var file = parts[^2];
            var match = VersionPattern().Match(file);
            // Scripts without a leading number followed by an underscore are skipped silently
            // rather than treated as an error.
            if (!match.Success)
                continue;
            // The digits are parsed with the invariant culture, so "0002" becomes 2; a prefix too
            // long for an int makes int.Parse throw.
            migrations.Add(new Migration(
                int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture),
                file, ReadResource(assembly, resource)));
        }
        // OrderBy is stable, so scripts with the same version keep their resource-name order.
        return [.. migrations.OrderBy(m => m.Version)];
    }

    private static string ReadResource(Assembly assembly, string resource)
    {
        using var stream = assembly.GetManifestResourceStream(resource)
                           ?? throw new InvalidOperationException($"Migration resource {resource} is missing.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Group 1 captures the leading digits; the underscore must follow them directly.
    /// </summary>
    [GeneratedRegex("^(\\d+)_")]

    private static partial Regex VersionPattern();
    private readonly IDbBridge _bridge;
    public MigrationRunner(IDbBridge bridge)
    {
        _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
    }
    /// <summary>
    /// Evaluated once when the type is initialised; with scripts 0001 and 0002 it is 2, and with no
    /// scripts it is 0.
    /// </summary>
    public static int NewestVersion { get; } = LoadMigrations().Count == 0 ? 0 : LoadMigrations()[^1].Version;
    public async Task<MigrationReport> MigrateAsync(CancellationToken cancellationToken = default)
    {
        var schemaVersion = await GetSchemaVersionAsync(cancellationToken).ConfigureAwait(false);
        var applied = new List<string>();

        // A database written by a newer build is rejected before any script runs, so it is never
        // touched by older migrations.
        if (schemaVersion > NewestVersion)
            throw new InvalidOperationException(
                $"Базата е од понова верзија на galreRo (шема {schemaVersion}); " +
                $"оваа верзија познава до {NewestVersion}. Инсталирајте ја поновата верзија на касата.");

        foreach (var migration in LoadMigrations())
        {
            // Because schemaVersion advances after each run, a second script with an already
            // applied version is also skipped here.
            if (migration.Version <= schemaVersion)
                continue;

            // SQL-от и зачувувањето на верзијата се една единица: ако не сработат и
            // двете, базата се враќа на претходната слика, а миграцијата оди повторно.
            await _bridge.ExecuteBatchAsync(
                [
                    new DbCommand(migration.Sql),
                    new DbCommand($"PRAGMA user_version = {migration.Version};"),
                ],
                cancellationToken).ConfigureAwait(false);

            applied.Add(migration.Name);
            // If nothing runs, the report keeps the version read at the start.
            schemaVersion = migration.Version;
        }

        return new MigrationReport(schemaVersion, applied);
    }

    public async Task<int> GetSchemaVersionAsync(CancellationToken cancellationToken = default)
    {
        var result = await _bridge.QueryAsync("PRAGMA user_version;",
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        // An empty result or a NULL value counts as version 0, so a fresh database gets every
        // migration.
        var version = result.First?.GetInt64("user_version");
        return (int)(version ?? 0);
    }

    internal sealed record Migration(int Version, string Name, string Sql);
}
