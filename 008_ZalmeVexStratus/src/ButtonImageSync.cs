using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Stratus;

/// <summary>
/// Brings the product pictures Stratus holds into the till's pictures folder as
/// <c>product-{id}.png</c>, the name the buttons look for. Only pictures whose hash differs from the
/// one the till already holds are downloaded, and each is checked against its hash. A picture chosen
/// on this till is left alone.
/// </summary>
public sealed class ButtonImageSync
{
    public const string Entity = "images";

    /// <summary>Pictures asked for in one call.</summary>
    private const int BatchSize = 20;

    private readonly StratusClient _client;
    private readonly IDbBridge _bridge;
    private readonly string _imagesFolder;
    private readonly ILogger<ButtonImageSync>? _log;

    public ButtonImageSync(StratusClient client, IDbBridge bridge, string imagesFolder, ILogger<ButtonImageSync>? log = null)
    {
        _client = client;
        _bridge = bridge;
        _imagesFolder = imagesFolder;
        _log = log;
    }

    /// <summary>One page of picture changes; returns how many pictures were written.</summary>
    public async Task<int> RunAsync(CancellationToken cancellationToken = default)
    {
        var cursor = (await _bridge.QueryAsync("SELECT cursor FROM sys_sync_cursor WHERE entity = @entity;",
            new Dictionary<string, object?> { ["entity"] = Entity }, cancellationToken).ConfigureAwait(false)).First?.GetString("cursor") ?? string.Empty;
        var page = await _client.GetButtonImagesAsync(cursor, cancellationToken).ConfigureAwait(false);
        if (page is null || !page.Success) return 0;

        Directory.CreateDirectory(_imagesFolder);
        // The till's product for each picture, unless its picture was chosen here or is already held.
        var wanted = new List<(StratusButtonImage Image, long ProductId)>();
        foreach (var image in page.Images)
        {
            var row = (await _bridge.QueryAsync(
                "SELECT id, image_is_local, IFNULL(image_cached_hash, '') AS cached FROM md_product WHERE remote_id = @remote;",
                new Dictionary<string, object?> { ["remote"] = image.ProductId }, cancellationToken).ConfigureAwait(false)).First;
            if (row is null || row.GetBoolean("image_is_local")) continue;
            var productId = row.GetInt64("id") ?? 0;
            if (image.Removed)
            {
                File.Delete(PathFor(productId));
                await SetPictureAsync(productId, image, null, cancellationToken).ConfigureAwait(false);
            }
            else if (!string.Equals(row.GetString("cached"), image.Hash, StringComparison.OrdinalIgnoreCase))
            {
                wanted.Add((image, productId));
            }
        }

        var written = 0;
        foreach (var batch in wanted.Chunk(BatchSize))
        {
            var data = await _client.GetButtonImageDataAsync(batch.Select(w => w.Image.Id), cancellationToken).ConfigureAwait(false);
            // Without the pictures the cursor stays, so the next run asks for the same page again.
            if (data is null || !data.Success) return written;
            foreach (var (image, productId) in batch)
            {
                var content = data.Images.FirstOrDefault(d => d.Id == image.Id)?.Content;
                byte[] bytes;
                try { bytes = Convert.FromBase64String(content ?? string.Empty); }
                catch (FormatException) { continue; }
                if (bytes.Length == 0 || !Convert.ToHexString(SHA256.HashData(bytes)).Equals(image.Hash, StringComparison.OrdinalIgnoreCase))
                {
                    _log?.LogWarning("Button picture {Id} does not match its hash and was dropped", image.Id);
                    continue;
                }
                // Written beside it, then renamed, as the button editor does.
                var path = PathFor(productId);
                await File.WriteAllBytesAsync(path + ".part", bytes, cancellationToken).ConfigureAwait(false);
                File.Move(path + ".part", path, overwrite: true);
                await SetPictureAsync(productId, image, Path.GetFileName(path), cancellationToken).ConfigureAwait(false);
                written++;
            }
        }

        await _bridge.ExecuteAsync(
            @"INSERT INTO sys_sync_cursor (entity, cursor, last_success_at, last_error) VALUES (@entity, @cursor, @at, NULL)
ON CONFLICT (entity) DO UPDATE SET cursor = excluded.cursor, last_success_at = excluded.last_success_at, last_error = NULL;",
            new Dictionary<string, object?> { ["entity"] = Entity, ["cursor"] = page.NextCursor, ["at"] = DateTime.Now },
            cancellationToken).ConfigureAwait(false);
        return written;
    }

    private string PathFor(long productId) =>
        Path.Combine(_imagesFolder, string.Create(CultureInfo.InvariantCulture, $"product-{productId}.png"));

    private Task SetPictureAsync(long productId, StratusButtonImage image, string? file, CancellationToken cancellationToken) =>
        _bridge.ExecuteAsync(
            "UPDATE md_product SET image_id = @image, image_hash = @hash, image_cached_hash = @cached, image_file = @file WHERE id = @id;",
            new Dictionary<string, object?>
            {
                ["image"] = file is null ? null : image.Id.ToString(CultureInfo.InvariantCulture),
                ["hash"] = file is null ? null : image.Hash,
                ["cached"] = file is null ? string.Empty : image.Hash.ToLowerInvariant(),
                ["file"] = file,
                ["id"] = productId,
            }, cancellationToken);
}
