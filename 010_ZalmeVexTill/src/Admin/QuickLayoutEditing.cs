using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;

namespace ZalmeVex.Till;

/// <summary>One key of the quick sale as the page lists it; Product is null when its product is gone.</summary>
public sealed record QuickLayoutRow(int Number, string Caption, string Price, string Colour, ProductInfo? Product);

/// <summary>
/// The quick-sale keys of this till, edited in memory and saved whole, and (in a shop) the screen
/// the till starts on.
/// </summary>
public sealed class QuickLayoutEditing(IQuickLayoutStore store, IMasterDataStore masterData, ProductLookup lookup, TerminalSettings terminal,
    ISettingsStore? settings)
{
    /// <summary>Three tabs of nine keys.</summary>
    public const int Most = 27;

    public const string ScreenKey = "retail.screen";

    private static readonly string[] Screens = ["Sale", "Quick", "Receipts"];

    public static IReadOnlyList<string> ScreenTexts { get; } = ["Каса (продажба со шифра и баркод)", "Брза продажба (копчиња)", "Сметки"];

    private readonly List<QuickButton> _buttons = [];

    /// <summary>Whether the page asks for the shop's starting screen.</summary>
    public bool AsksScreen => settings is not null && !terminal.IsRestaurant;

    public bool TooMany => _buttons.Count > Most;

    public string HintText => TooMany
        ? $"Копчиња: {_buttons.Count}. Екранот прикажува најмногу {Most}: тргнете ги вишокот."
        : $"Копчиња: {_buttons.Count} од {Most}. Црвено е копче чиј артикл повеќе го нема.";

    /// <summary>Reads the keys; the index of the starting screen.</summary>
    public async Task<int> LoadAsync()
    {
        _buttons.Clear();
        _buttons.AddRange(await store.GetAsync(terminal.Id).ConfigureAwait(false));
        var screen = settings is null ? null : await settings.GetAsync(ScreenKey).ConfigureAwait(false);
        return Math.Max(0, Array.FindIndex(Screens, s => string.Equals(s, screen, StringComparison.OrdinalIgnoreCase)));
    }

    public async Task<IReadOnlyList<QuickLayoutRow>> RowsAsync()
    {
        var rows = new List<QuickLayoutRow>();
        foreach (var (button, i) in _buttons.Select((b, i) => (b, i)))
        {
            var product = await masterData.GetProductAsync(button.ProductRemoteId).ConfigureAwait(false);
            rows.Add(new QuickLayoutRow(i + 1, button.Caption, product is null ? "—" : MoneyText.Format(product.Price),
                button.Color ?? string.Empty, product));
        }
        return rows;
    }

    /// <summary>Asks for a product (code, barcode or name) and adds its key; the new key's index, or null.</summary>
    public async Task<int?> AddAsync(ITillDialogs dialogs, object owner, Func<string, IReadOnlyList<ProductInfo>, Task<ProductInfo?>> choose)
    {
        var text = (await dialogs.TextAsync(owner, "Ново копче", "Шифра, баркод или назив на артиклот", string.Empty, 40, false)
            )?.Trim();
        if (string.IsNullOrEmpty(text)) return null;
        var found = await lookup.FindAsync(text);
        var product = found.IsFound ? found.Product : found.NeedsChoice ? await choose(text, found.Candidates) : null;
        if (product is null)
        {
            if (!found.NeedsChoice) await dialogs.InformAsync(owner, $"Нема артикл „{text}“.").ConfigureAwait(false);
            return null;
        }
        _buttons.Add(new QuickButton(product.Id, product.ShortName.Length > 0 ? product.ShortName : product.Name));
        return _buttons.Count - 1;
    }

    /// <summary>Removes a key; the row to select after it.</summary>
    public int Remove(int index)
    {
        if (index >= 0 && index < _buttons.Count) _buttons.RemoveAt(index);
        return Math.Min(index, _buttons.Count - 1);
    }

    /// <summary>Moves a key up (-1) or down (+1); where it went, or null past either end.</summary>
    public int? MoveSelected(int index, int direction)
    {
        var to = index + direction;
        if (index < 0 || index >= _buttons.Count || to < 0 || to >= _buttons.Count) return null;
        (_buttons[index], _buttons[to]) = (_buttons[to], _buttons[index]);
        return to;
    }

    public void SetColour(int index, string colour)
    {
        if (index >= 0 && index < _buttons.Count) _buttons[index] = _buttons[index] with { Color = colour.Length == 0 ? null : colour };
    }

    /// <summary>Saves the keys, and the starting screen when one is given.</summary>
    public async Task SaveAsync(int? screen)
    {
        await store.SaveAsync(terminal.Id, [.. _buttons]).ConfigureAwait(false);
        if (screen is { } index && settings is not null && index >= 0 && index < Screens.Length)
            await settings.SetAsync(ScreenKey, Screens[index]).ConfigureAwait(false);
    }
}
