using System.Security.Cryptography;
using System.Text.Json;
using ZalmeVex.Core.Ports;
using Microsoft.Extensions.Logging;

namespace ZalmeVex.Stratus;

/// <summary>
///     Restores the floor plan backed up on Stratus onto this cash register.
/// </summary>
public sealed class FloorPlanRestore
{
    private readonly StratusClient _client;
    private readonly IFloorBackupStore _store;
    private readonly string _floorFolder;
    private readonly ILogger<FloorPlanRestore>? _log;

    public FloorPlanRestore(StratusClient client, IFloorBackupStore store, string floorFolder, ILogger<FloorPlanRestore>? log = null)
    {
        _client = client;
        _store = store;
        _floorFolder = floorFolder;
        _log = log;
    }

    /// <summary>
    ///     The backup on Stratus, or <c>null</c> when there is none worth anything.
    /// </summary>
    public async Task<(int Version, string SavedAt, FloorBackup Plan)?> AvailableAsync(CancellationToken cancellationToken = default)
    {
        var response = await _client.GetFloorPlanAsync(cancellationToken).ConfigureAwait(false);
        if (response is null || !response.Success || response.Version <= 0 || string.IsNullOrWhiteSpace(response.Payload))
            return null;
        try
        {
            var plan = JsonSerializer.Deserialize<FloorBackup>(response.Payload, FloorBackup.Json);
            // A plan that parses but holds nothing is treated the same as no backup.
            return plan is null || !plan.HasPlan ? null : (response.Version, response.SavedAt, plan);
        }
        catch (JsonException ex)
        {
            _log?.LogWarning(ex, "The floor plan on Stratus could not be read");
            return null;
        }
    }

    /// <summary>
    ///     Puts the plan down on this cash register: the pictures it refers to first,
    ///     then the metadata through the store.
    /// </summary>
    public async Task RestoreAsync(FloorBackup plan, int version, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        Directory.CreateDirectory(_floorFolder);
        // Pictures are written before ImportAsync so that the imported metadata never points at
        // files that have not been attempted.
        foreach (var name in plan.ImageNames)
        {
            // GetFileName strips any directory part of the name, keeping every write inside the
            // floor folder.
            var path = Path.Combine(_floorFolder, Path.GetFileName(name));
            if (File.Exists(path)) continue; // the name is the content — same name, same picture

            var image = await _client.GetFloorImageAsync(name, cancellationToken).ConfigureAwait(false);
            if (image is null || !image.Success || string.IsNullOrEmpty(image.Content))
            {
                _log?.LogWarning("Floor picture {Name} is not on Stratus", name);
                continue;
            }
            // Content that is not valid base64 throws FormatException here, which is not caught
            // and aborts the restore before the import.
            var bytes = Convert.FromBase64String(image.Content);
            var digest = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            // Each file name (without extension) must equal the lowercase hex SHA-256 of its
            // bytes, e.g. "ab12….png"; a mismatch is skipped and the picture stays missing.
            if (!Path.GetFileNameWithoutExtension(name).Equals(digest, StringComparison.OrdinalIgnoreCase))
            {
                _log?.LogWarning("Floor picture {Name} from Stratus does not match its name", name);
                continue;
            }
            await File.WriteAllBytesAsync(path, bytes, cancellationToken).ConfigureAwait(false);
        }
        // The import runs even when some pictures were skipped.
        await _store.ImportAsync(plan, version, cancellationToken).ConfigureAwait(false);
    }
}
