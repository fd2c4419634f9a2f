/*
 * Lets the admin pick the till's slip printer. LoadAsync lists the printers SlipPrinterFactory
 * finds and reads the saved choice from the settings store. SaveAsync checks a choice, writes it
 * under the factory's keys and has SlipService reload, so slips follow at once. NoneAsync writes
 * "none" and clears the target before the same reload. TestAsync and State go through that
 * SlipService. SaveAsync takes the printer's kind from the Targets row that LoadAsync filled; with
 * no matching row it derives the kind from the typed text.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using ZalmeVex.Core.Ports;
using ZalmeVex.Printing;

namespace ZalmeVex.Till;

/// <summary>What the slip-printer page holds: the printer (queue, port, address or file), its model, width and serial speed.</summary>
public sealed record SlipPrinterChoice(string Target, string Profile, string Columns, string Baud);

/// <summary>The slip-printer page's work: the printers found, the saved choice, saving it (the till's slips follow at once) and a test slip.</summary>
public sealed class SlipPrinterSetup(ISettingsStore settings, SlipService slips, ITillDialogs dialogs, ILoggerFactory? loggerFactory)
{
    public static IReadOnlyList<string> Profiles { get; } = ["80mm", "58mm"];

    public IReadOnlyList<SlipPrinterTarget> Targets { get; private set; } = [];

    /// <summary>The saved choice, and its row among the printers found (-1 for none).</summary>
    public async Task<(SlipPrinterChoice Current, int Selected)> LoadAsync()
    {
        Targets = SlipPrinterFactory.Enumerate();
        async Task<string> Read(string key) => await settings.GetAsync(key).ConfigureAwait(false) ?? string.Empty;
        var kind = await Read(SlipPrinterFactory.KindKey).ConfigureAwait(false);
        // When the kind is empty or "none", the stored target is not read, so a target left over
        // from before the printer was turned off shows as no choice and no selected row.
        var target = kind is "" or "none" ? string.Empty : await Read(SlipPrinterFactory.TargetKey).ConfigureAwait(false);
        var baud = await Read(SlipPrinterFactory.BaudKey).ConfigureAwait(false);
        // An empty stored baud shows as 9600. Profile and columns are shown as stored, even when
        // empty.
        var current = new SlipPrinterChoice(target, await Read(SlipPrinterFactory.ProfileKey).ConfigureAwait(false),
            await Read(SlipPrinterFactory.ColumnsKey).ConfigureAwait(false), baud.Length > 0 ? baud : "9600");
        // The row is matched on the exact target text. A saved target that is not among the
        // printers found gives -1.
        return (current, target.Length == 0 ? -1 : Targets.ToList().FindIndex(t => t.Target == target));
    }

    public SetupMessage State() => slips.IsConfigured
        ? new SetupMessage($"Маркерите се печатат на {slips.PrinterName}.", false)
        : new SetupMessage("Нема печатач на маркери: нарачките не се печатат.", true);

    /// <summary>The model and width a printer's name suggests; nulls leave what was typed.</summary>
    public static (string? Profile, string? Columns) Guess(SlipPrinterTarget target, string columns) =>
        $"{target.Target} {target.Description}".Contains("58", StringComparison.Ordinal) ? ("58mm", "32")
        : columns.Trim().Length == 0 ? ("80mm", "48")
        : (null, null);

    public async Task<SetupMessage> SaveAsync(SlipPrinterChoice choice, int selected)
    {
        var target = choice.Target.Trim();
        if (target.Length == 0) return new SetupMessage("Изберете печатач или внесете го рачно.", true);
        var columns = choice.Columns.Trim();
        // Columns may be left empty and are then saved empty. Otherwise NumberStyles.None allows
        // digits only, with no sign or spaces: "48" passes, while "-5" and "100" fail.
        if (columns.Length > 0 && (!int.TryParse(columns, NumberStyles.None, CultureInfo.InvariantCulture, out var width) || width is < 8 or > 80))
            return new SetupMessage("Ширината е од 8 до 80 знаци.", true);
        var baud = choice.Baud.Trim();
        if (baud.Length > 0 && !int.TryParse(baud, NumberStyles.None, CultureInfo.InvariantCulture, out _))
            return new SetupMessage("Брзината е број (на пр. 9600).", true);
        // The found printer's kind is used only when the index is in range and that row's target
        // still equals the trimmed text. If the user typed over the selection, the kind is derived
        // from the text instead.
        var kind = selected >= 0 && selected < Targets.Count && Targets[selected].Target == target
            ? Targets[selected].Kind
            : SlipPrinterFactory.KindOf(target);
        await settings.SetAsync(SlipPrinterFactory.KindKey, kind).ConfigureAwait(false);
        await settings.SetAsync(SlipPrinterFactory.TargetKey, target).ConfigureAwait(false);
        await settings.SetAsync(SlipPrinterFactory.ProfileKey, choice.Profile.Trim()).ConfigureAwait(false);
        await settings.SetAsync(SlipPrinterFactory.ColumnsKey, columns).ConfigureAwait(false);
        await settings.SetAsync(SlipPrinterFactory.BaudKey, baud).ConfigureAwait(false);
        // The reload comes after all five keys are written, so SlipService picks up the whole new
        // choice and PrinterName in the message names the new printer.
        await slips.ReloadAsync(settings, loggerFactory).ConfigureAwait(false);
        return new SetupMessage($"Зачувано: маркерите се печатат на {slips.PrinterName}.", false);
    }

    /// <summary>Turns the slip printer off, once confirmed; null when not.</summary>
    public async Task<SetupMessage?> NoneAsync(object owner)
    {
        if (!await dialogs.AskAsync(owner, "Касата нема да печати маркери за нарачките. Продолжи?", "Без печатач").ConfigureAwait(false))
            return null;
        await settings.SetAsync(SlipPrinterFactory.KindKey, "none").ConfigureAwait(false);
        // The target is cleared as well as the kind, so no stale address is kept.
        await settings.SetAsync(SlipPrinterFactory.TargetKey, null).ConfigureAwait(false);
        await slips.ReloadAsync(settings, loggerFactory).ConfigureAwait(false);
        return new SetupMessage("Без печатач на маркери.", false);
    }

    public async Task<SetupMessage> TestAsync()
    {
        // With no printer configured, it returns the same warning State gives instead of trying to
        // print.
        if (!slips.IsConfigured) return State();
        var result = await slips.PrintTestAsync().ConfigureAwait(false);
        return result.Success
            ? new SetupMessage($"Пробата е испечатена на {slips.PrinterName}.", false)
            : new SetupMessage("Пробата не се испечати: " + result.Message, true);
    }
}
