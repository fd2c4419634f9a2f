using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Till;

/// <summary>A row of the tables page: the table and what its cells say.</summary>
public sealed record FloorSetupRow(TableInfo Table, IReadOnlyList<string> Cells);

/// <summary>The tables page's list: each table of a section with its type, whether it stays, and its open bills.</summary>
public static class FloorSetupRows
{
    public static IReadOnlyList<string> Columns { get; } = ["Маса", "Тип", "Вид", "Отворена сметка"];

    /// <summary>The section's tables in their order on the grid.</summary>
    public static async Task<IReadOnlyList<FloorSetupRow>> ForAsync(IMasterDataStore masterData, IDocumentStore documents,
        Guid sectionId, IReadOnlyDictionary<Guid, string> typeNames)
    {
        ArgumentNullException.ThrowIfNull(masterData);
        ArgumentNullException.ThrowIfNull(documents);
        ArgumentNullException.ThrowIfNull(typeNames);
        var tables = await masterData.GetTablesAsync(sectionId).ConfigureAwait(false);
        var open = (await documents.GetOpenAsync().ConfigureAwait(false))
            .Where(d => d.TableId is not null)
            .GroupBy(d => d.TableId!.Value)
            .ToDictionary(g => g.Key, g => g.Aggregate(Money.Zero, (sum, d) => sum + d.Total));
        return [.. tables.OrderBy(t => t.GridRow).ThenBy(t => t.GridCol).ThenBy(t => t.Name, StringComparer.CurrentCulture)
            .Select(t => new FloorSetupRow(t,
            [
                t.Name,
                typeNames.GetValueOrDefault(t.Id, "—"),
                t.IsFixed ? "постојана" : "привремена",
                open.TryGetValue(t.Id, out var total) ? MoneyText.Format(total) : string.Empty,
            ]))];
    }
}
