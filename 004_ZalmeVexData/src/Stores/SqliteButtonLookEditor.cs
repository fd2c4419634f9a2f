/*
 * Reads and edits the look of a till button for a product or a product group. The look is a color,
 * stored in a database column, and an optional PNG picture, stored as a file in the images folder.
 * GetAsync picks the table and color column by kind, reads the row and checks whether the picture
 * file exists. Every write method first calls EnsureEditableAsync, which reuses GetAsync and
 * refuses rows that are missing or not editable. SetPictureAsync writes the file to disk before it
 * records the file name and hash on the row.
 */
using System.Security.Cryptography;
using ZalmeVex.Core.Ports;
using System.Text.RegularExpressions;

namespace ZalmeVex.Data.Stores;

public sealed partial class SqliteButtonLookEditor : IButtonLookEditor
{
    /// <summary>
    /// Upper bound on picture size in bytes: 2 × 1024 × 1024 = 2,097,152; SetPictureAsync rejects
    /// anything larger.
    /// </summary>
    private const int LargestPicture = 2 * 1024 * 1024;

    private readonly IDbBridge _bridge;
    private readonly string _folder;

    public SqliteButtonLookEditor(IDbBridge bridge, string imagesFolder)
    {
        _bridge = bridge;
        _folder = imagesFolder;
    }

    /// <summary>
    /// Matches exactly a '#' followed by six hex digits in either case, so "#1a2B3c" passes while
    /// "#abc" or "1A2B3C" fail.
    /// </summary>
    [GeneratedRegex("^#[0-9A-Fa-f]{6}$")]
    private static partial Regex HexColor();

    /// <summary>
    /// Table and column names are interpolated into SQL rather than bound as parameters, so they
    /// come only from these fixed choices; any kind other than Group maps to the product table.
    /// </summary>
    private static string Table(ButtonKind kind) =>
        kind == ButtonKind.Group ? "md_product_group" : "md_product";

    private static string ColorColumn(ButtonKind kind) =>
        kind == ButtonKind.Group ? "color" : "button_color";

    /// <summary>
    /// Names the file "group-&lt;id&gt;.png" or "product-&lt;id&gt;.png" inside the images folder,
    /// using invariant culture so the id is formatted the same everywhere; product 42 gives
    /// "product-42.png".
    /// </summary>
    private string PathFor(ButtonKind kind, long id) =>
        Path.Combine(_folder, 
            string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{(kind == ButtonKind.Group ? "group" : "product")}-{id}.png"));

    public async Task<ButtonLook?> GetAsync(ButtonKind kind, long id, CancellationToken cancellationToken = default)
    {
        var table = Table(kind);
        var color = ColorColumn(kind);
        var result = await _bridge.QueryAsync(
            $"SELECT name, {color} AS color, is_local, remote_id FROM {table} WHERE id = @id;",
            new Dictionary<string, object?> { ["id"] = id },
            cancellationToken).ConfigureAwait(false);
        // No row for the id means the button does not exist, which is reported as null rather than
        // as an error.
        var row = result.First;
        if (row is null)
        {
            return null;
        }
        // Whether a picture exists is taken from the file system, not from the image columns that
        // SetPictureAsync writes.
        var picture = File.Exists(PathFor(kind, id));
        var hue = row.GetString("color");
        // An empty or whitespace color is reported as null; the last argument is editability, true
        // only when is_local is set and remote_id is NULL.
        return new ButtonLook(
            row.GetString("name") ?? string.Empty,
            string.IsNullOrWhiteSpace(hue) ? null : hue,
            picture,
            row.GetBoolean("is_local") && row.GetInt64("remote_id") is null);
    }

    public async Task SetColorAsync(ButtonKind kind, long id, string? color, CancellationToken cancellationToken = default)
    {
        // Editability is checked before the color format, so a non-editable button fails with that
        // message even when the color is also bad.
        await EnsureEditableAsync(kind, id, cancellationToken).ConfigureAwait(false);
        var trimmed = (color ?? string.Empty).Trim();
        if (trimmed.Length > 0 && !HexColor().IsMatch(trimmed))
        {
            throw new InvalidOperationException("Бојата мора да биде во формат #RRGGBB.");
        }
        // Blank or null input clears the color to NULL; otherwise the color is stored uppercase,
        // so "#a1b2c3" becomes "#A1B2C3".
        var value = trimmed.Length == 0 ? null : trimmed.ToUpperInvariant();
        await _bridge.ExecuteAsync(
            $"UPDATE {Table(kind)} SET {ColorColumn(kind)} = @color WHERE id = @id;",
            new Dictionary<string, object?> { ["color"] = value, ["id"] = id },
            cancellationToken).ConfigureAwait(false);
    }

    public async Task SetPictureAsync(ButtonKind kind, long id, byte[] png, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(png);
        await EnsureEditableAsync(kind, id, cancellationToken).ConfigureAwait(false);
        // Both checks must pass: the first eight bytes must be the PNG signature and the length
        // must be at most LargestPicture.
        if (!IsPng(png) || png.Length > LargestPicture)
        {
            throw new InvalidOperationException("Сликата не е во ред.");
        }
        Directory.CreateDirectory(_folder);
        var destination = PathFor(kind, id);
        // Write beside it, then rename: a crash in the middle leaves the old picture intact.
        var temporary = destination + ".part";
        await File.WriteAllBytesAsync(temporary, png, cancellationToken).ConfigureAwait(false);
        File.Move(temporary, destination, overwrite: true);

        // Runs only after the file is in place; it marks the image as local, stores the lowercase
        // hex SHA-256 of the bytes, and stores the bare file name without the folder.
        await _bridge.ExecuteAsync(
            $"UPDATE {Table(kind)}\n   SET image_is_local = 1, image_cached_hash = @hash, image_file = @file\n WHERE id = @id;",
            new Dictionary<string, object?>
            {
                ["hash"] = Convert.ToHexString(SHA256.HashData(png)).ToLowerInvariant(),
                ["file"] = Path.GetFileName(destination),
                ["id"] = id,
            },
            cancellationToken).ConfigureAwait(false);
    }

    public async Task ClearPictureAsync(ButtonKind kind, long id, CancellationToken cancellationToken = default)
    {
        await EnsureEditableAsync(kind, id, cancellationToken).ConfigureAwait(false);
        var destination = PathFor(kind, id);
        // Deleting only when the file is present lets a button with no picture still be cleared
        // and have its columns reset.
        if (File.Exists(destination))
        {
            File.Delete(destination);
        }
        // The cached hash is reset to an empty string rather than NULL, while image_file becomes
        // NULL.
        await _bridge.ExecuteAsync(
            "UPDATE " + Table(kind) + " SET image_is_local = 0, image_cached_hash = '', image_file = NULL WHERE id = @id;",
            new Dictionary<string, object?> { ["id"] = id },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Guard shared by all three write methods: it throws InvalidOperationException when the row is
    /// missing or CanEdit is false.
    /// </summary>
    private async Task EnsureEditableAsync(ButtonKind kind, long id, CancellationToken cancellationToken)
    {
        var look = await GetAsync(kind, id, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Копчето не постои.");
        if (!look.CanEdit)
        {
            throw new InvalidOperationException("Изгледот на ова копче го определува Stratus - се менува во канцеларија.");
        }
    }

    /// <summary>
    /// Checks only the eight-byte PNG signature; the bytes after it are not inspected.
    /// </summary>
    private static bool IsPng(byte[] bytes) =>
        bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47
        && bytes[4] == 0x0D && bytes[5] == 0x0A && bytes[6] == 0x1A && bytes[7] == 0x0A;
}
