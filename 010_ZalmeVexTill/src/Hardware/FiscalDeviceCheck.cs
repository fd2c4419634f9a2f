using ZalmeVex.Core.Ports;

namespace ZalmeVex.Till;

/// <summary>
/// Whether the fiscal device is ready to print: asked at start-up and whenever its page looks,
/// kept for the login's warning. <see cref="Problem"/> is null while the device is ready.
/// </summary>
public sealed class FiscalDeviceCheck
{
    private readonly IFiscalDevice _device;

    public FiscalDeviceCheck(IFiscalDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);
        _device = device;
    }

    /// <summary>What keeps the device from printing, as last seen; null when ready or not yet asked.</summary>
    public string? Problem { get; private set; }

    /// <summary>The device's status as last seen, null before the first check.</summary>
    public FiscalDeviceStatus? Status { get; private set; }

    /// <summary>Raised when <see cref="Problem"/> changes.</summary>
    public event Action? Changed;

    /// <summary>Asks the device how it stands and keeps the answer; gives the problem, null when ready.</summary>
    public async Task<string?> CheckAsync(CancellationToken cancellationToken = default)
    {
        Note(await ReadAsync(_device, cancellationToken).ConfigureAwait(false));
        return Problem;
    }

    /// <summary>The device's status; a device that cannot be reached is read as offline, with why.</summary>
    internal static async Task<FiscalDeviceStatus> ReadAsync(IFiscalDevice device, CancellationToken cancellationToken = default)
    {
        try
        {
            return await device.GetStatusAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or InvalidOperationException or UnauthorizedAccessException)
        {
            return new FiscalDeviceStatus(false, false, false, ex.Message);
        }
    }

    /// <summary>Keeps a status read elsewhere (the device's page).</summary>
    public void Note(FiscalDeviceStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);
        Status = status;
        var problem = ProblemOf(status);
        if (problem == Problem) return;
        Problem = problem;
        Changed?.Invoke();
    }

    /// <summary>What the status says is wrong, null when the device can print.</summary>
    public static string? ProblemOf(FiscalDeviceStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);
        if (!status.IsOnline)
            return "Фискалниот апарат не одговара" + (string.IsNullOrWhiteSpace(status.Message) ? "." : ": " + status.Message);
        if (!status.HasPaper) return "Фискалниот апарат нема хартија.";
        if (status.ReceiptIsOpen) return "На фискалниот апарат остана отворена сметка.";
        return null;
    }
}
