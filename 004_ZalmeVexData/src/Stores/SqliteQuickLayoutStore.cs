using ZalmeVex.Core.Ports;

namespace ZalmeVex.Data.Stores;

/// <summary>
/// IQuickLayoutStore over zalmevex_quick_layout_item: one terminal's quick buttons in screen
/// order, product_id being md_product.id.
/// </summary>
public sealed class SqliteQuickLayoutStore : IQuickLayoutStore
{
    private readonly IDbBridge _bridge;

    public SqliteQuickLayoutStore(IDbBridge bridge)
    {
        _bridge = bridge;
    }

    public async Task<IReadOnlyList<QuickButton>> GetAsync(Guid terminalId, CancellationToken cancellationToken = default)
    {
        var result = await _bridge.QueryAsync(
            "SELECT product_id, caption, color FROM zalmevex_quick_layout_item WHERE terminal_id = @terminal ORDER BY position;",
            new Dictionary<string, object?> { ["terminal"] = terminalId },
            cancellationToken).ConfigureAwait(false);
        // Buttons come back in saved position order. A missing product id reads as 0, and color
        // may be null.
        return [.. result.Rows.Select(r => new QuickButton(
            r.GetInt64("product_id") ?? 0, r.GetString("caption") ?? string.Empty, r.GetString("color")))];
    }

    /// <summary>The old set and the new one are swapped in one batch, in list order.</summary>
    public Task SaveAsync(Guid terminalId, IReadOnlyList<QuickButton> buttons, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(buttons);
        // The delete runs first, so a shorter list leaves none of the old buttons behind. An empty
        // list clears the terminal's layout.
        var commands = new List<DbCommand>
        {
            new("DELETE FROM zalmevex_quick_layout_item WHERE terminal_id = @terminal;",
                new Dictionary<string, object?> { ["terminal"] = terminalId }),
        };
        // position is the 0-based list index, so GetAsync's ORDER BY position gives the same order
        // back.
        commands.AddRange(buttons.Select((b, i) => new DbCommand(
            "INSERT INTO zalmevex_quick_layout_item (terminal_id, position, product_id, caption, color)\n" +
            "VALUES (@terminal, @position, @product, @caption, @color);",
            new Dictionary<string, object?>
            {
                ["terminal"] = terminalId, ["position"] = i, ["product"] = b.ProductRemoteId, ["caption"] = b.Caption, ["color"] = b.Color,
            })));
        return _bridge.ExecuteBatchAsync(commands, cancellationToken);
    }
}
