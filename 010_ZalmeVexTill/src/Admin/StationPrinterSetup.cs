using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;
using ZalmeVex.Printing;

namespace ZalmeVex.Till;

/// <summary>
/// Where each kitchen station's slips print, the kitchen screen's ages, and the station checks the
/// setup dialogs share. A station's printer is kept under <see cref="KitchenSlips.PrinterKey"/>.
/// </summary>
public sealed class StationPrinterSetup
{
    /// <summary>The setting that also prints the whole order on the till's own printer.</summary>
    public const string FullOrderKey = "kitchen.full_order";
    /// <summary>The kitchen screen's amber and red ages, in minutes (read by the web kitchen screen).</summary>
    public const string AmberKey = "kitchen.screen_amber_minutes", RedKey = "kitchen.screen_red_minutes";

    /// <summary>Shown when there are no stations yet.</summary>
    public static string Empty => "Сè уште нема станици. Додајте ги во „Станици“; дотогаш сите нарачки печатат на печатачот на касата.";

    /// <summary>Shown when a free till asks for station setup.</summary>
    public static string NotInFreeMessage => "Станиците и нивните печатачи се дел од платеното издание. Бесплатната каса печати сè на својот печатач.";

    private readonly ISettingsStore _settings;
    private readonly ITillDialogs _dialogs;
    private readonly SlipService? _slips;
    private (int Amber, int Red) _ages = (8, 15);

    public StationPrinterSetup(ISettingsStore settings, ITillDialogs dialogs, KitchenSlips? kitchenSlips, SlipService? slips,
        KitchenBoard? board)
    {
        _settings = settings;
        _dialogs = dialogs;
        _slips = slips;
    }

    /// <summary>The printers this machine can reach, offered in each station's box.</summary>
    public IReadOnlyList<string> Choices { get; private set; } = [];

    /// <summary>Reloads <see cref="Choices"/> from the operating system's printer queues.</summary>
    public void LoadTargets() =>
        Choices = OperatingSystem.IsWindows() ? SlipPrinterTargets.WindowsQueues() : SlipPrinterTargets.CupsQueues();

    /// <summary>Whether the whole order also prints on the till; loads the screen ages with it.</summary>
    public async Task<bool> FullOrderAsync()
    {
        _ages = (await MinutesAsync(AmberKey, 8).ConfigureAwait(false), await MinutesAsync(RedKey, 15).ConfigureAwait(false));
        return await _settings.GetBoolAsync(FullOrderKey).ConfigureAwait(false);
    }

    /// <summary>The screen ages as last loaded by <see cref="FullOrderAsync"/>.</summary>
    public (int Amber, int Red) Ages() => _ages;

    /// <summary>The printer the station prints on; empty for the till's own.</summary>
    public async Task<string> ConfiguredTextAsync(KitchenStation station) =>
        await _settings.GetAsync(KitchenSlips.PrinterKey(station.Id)).ConfigureAwait(false) ?? string.Empty;

    /// <summary>Prints a test slip on the typed printer (the till's own when empty) and says how it went.</summary>
    public async Task TestAsync(object owner, KitchenStation station, string? target)
    {
        SlipPrintResult result;
        if (string.IsNullOrWhiteSpace(target))
        {
            if (_slips is null)
            {
                await _dialogs.InformAsync(owner, "Касата нема печатач.");
                return;
            }
            result = await _slips.PrintTestAsync();
        }
        else
        {
            await using var printer = SlipPrinterFactory.ForTarget(target);
            result = await printer.PrintAsync(SlipBuilder.Test(printer.Name, printer.Columns));
        }
        if (result.Success) _dialogs.Toast(owner, "Пробата за „" + station.Name + "“ е испечатена.");
        else await _dialogs.InformAsync(owner, "Пробата за „" + station.Name + "“ не е испечатена: " + result.Message);
    }

    /// <summary>Keeps each station's printer, the screen ages and the full-order choice.</summary>
    public async Task SaveAsync(object owner, IEnumerable<(KitchenStation Station, string Printer)> rows, int amber, int red,
        bool fullOrder)
    {
        foreach (var (station, printer) in rows)
            await _settings.SetAsync(KitchenSlips.PrinterKey(station.Id), printer.Trim());
        await _settings.SetAsync(AmberKey, amber.ToString(System.Globalization.CultureInfo.InvariantCulture));
        await _settings.SetAsync(RedKey, red.ToString(System.Globalization.CultureInfo.InvariantCulture));
        await _settings.SetAsync(FullOrderKey, fullOrder ? "true" : "false");
        _ages = (amber, red);
        _dialogs.Toast(owner, "Зачувано.");
    }

    /// <summary>The text of a station's screen button: how many screens show it.</summary>
    public static string ScreenText(IReadOnlyList<PhoneDevice> mine) =>
        mine.Count == 0 ? "+ Екран" : mine.Count == 1 ? "Екран: " + mine[0].Name : $"Екрани: {mine.Count}";

    /// <summary>Asks what to do with the station's screens; "pair" to pair a new one, empty for nothing.</summary>
    public async Task<string> ScreenAsync(object owner, KitchenStation station, IReadOnlyList<PhoneDevice> mine,
        PhonePairing pairing, long userId)
    {
        var caption = mine.Count == 0
            ? "„" + station.Name + "“ нема екран."
            : "„" + station.Name + "“ се гледа на: " + string.Join(", ", mine.Select(d => d.Name));
        return await _dialogs.ChooseAsync(owner, caption, [new DialogChoice("Поврзи нов екран", "pair", Emphasis.Normal, true)])
            ?? string.Empty;
    }

    /// <summary>Removes the station after asking, with its printer setting; true when removed.</summary>
    public async Task<bool> RemoveAsync(object owner, IStationEditor? editor, KitchenStation station)
    {
        if (editor is null) return false;
        if (!await _dialogs.AskAsync(owner, "Да се избрише станицата „" + station.Name + "“?", "Избриши", true)) return false;
        await editor.RemoveAsync(station.Id);
        await _settings.SetAsync(KitchenSlips.PrinterKey(station.Id), null);
        return true;
    }

    /// <summary>Why a station cannot take the name; null when it can (its own old name is allowed).</summary>
    public static string? NameProblem(StationSetup setup, string name, string? oldName)
    {
        var trimmed = name.Trim();
        if (trimmed.Length == 0) return "Внесете име на станицата.";
        return setup.Stations.Any(s => string.Equals(s.Name, trimmed, StringComparison.OrdinalIgnoreCase)
                                       && !string.Equals(s.Name, oldName?.Trim(), StringComparison.OrdinalIgnoreCase))
            ? "Веќе има станица „" + trimmed + "“."
            : null;
    }

    private async Task<int> MinutesAsync(string key, int fallback) =>
        int.TryParse(await _settings.GetAsync(key).ConfigureAwait(false), out var minutes) && minutes > 0 ? minutes : fallback;
}
