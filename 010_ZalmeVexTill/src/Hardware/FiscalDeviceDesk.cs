using ZalmeVex.Core.Ports;

namespace ZalmeVex.Till;

/// <summary>How the fiscal device's page shows the device: a line of text, whether it is ready,
/// and whether a receipt was left open.</summary>
public sealed record FiscalDeskStatus(string Text, bool Good, bool ReceiptIsOpen);

/// <summary>
/// What the fiscal device's page does: asks how the device stands, opens the drawer and closes a
/// receipt left open. The page shows; the checks and the work are here.
/// </summary>
public sealed class FiscalDeviceDesk
{
    private readonly FiscalCashService _cash;
    private readonly IFiscalDevice _device;
    private readonly ITillDialogs _dialogs;
    private readonly FiscalDeviceCheck? _check;

    public FiscalDeviceDesk(FiscalCashService cash, IFiscalDevice device, ITillDialogs dialogs, FiscalDeviceCheck? check)
    {
        ArgumentNullException.ThrowIfNull(cash);
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(dialogs);
        _cash = cash;
        _device = device;
        _dialogs = dialogs;
        _check = check;
    }

    /// <summary>The device's state; the start-up check learns it too.</summary>
    public async Task<FiscalDeskStatus> StatusAsync()
    {
        var status = await FiscalDeviceCheck.ReadAsync(_device).ConfigureAwait(false);
        _check?.Note(status);
        var problem = FiscalDeviceCheck.ProblemOf(status);
        return new FiscalDeskStatus(problem ?? $"{_device.Name}: подготвен.", problem is null,
            status.IsOnline && status.ReceiptIsOpen);
    }

    /// <summary>Opens the drawer; the line for the page's log.</summary>
    public async Task<string> OpenDrawerAsync() =>
        await _cash.OpenDrawerAsync().ConfigureAwait(false) ? "Фиоката е отворена." : "Фиоката не се отвори.";

    /// <summary>
    /// Closes the receipt left open on the device, once the user agrees; the line for the log, or
    /// null when nothing was done. <paramref name="busy"/> greys the page while the device works.
    /// </summary>
    public async Task<string?> UnhangAsync(object owner, Action<bool> busy)
    {
        ArgumentNullException.ThrowIfNull(busy);
        if (!await _dialogs.AskAsync(owner,
                "На апаратот остана отворена сметка. Да се затвори (се печати до крај или се поништува)?",
                "Ослободи", danger: true).ConfigureAwait(true))
            return null;
        busy(true);
        try
        {
            var result = await _device.RecoverOpenReceiptAsync().ConfigureAwait(true);
            return result.Success
                ? $"Отворената сметка е затворена (број {result.SlipNumber})."
                : "Сметката не се ослободи: " + (result.ErrorMessage ?? result.ErrorCode ?? "непозната грешка");
        }
        finally
        {
            busy(false);
        }
    }

    /// <summary>After the device was changed: whether to start the till again now.</summary>
    public static Task<bool> RestartAfterChangeAsync(ITillDialogs dialogs, object owner)
    {
        ArgumentNullException.ThrowIfNull(dialogs);
        return dialogs.AskAsync(owner, "Апаратот е променет. Касата треба да се стартува повторно. Сега?", "Стартувај");
    }

    /// <summary>A line of the page's log, with the time it was written.</summary>
    public static string Stamp(string message) => $"{DateTime.Now:HH:mm:ss}  {message}{Environment.NewLine}";
}
