using ZalmeVex.Core.Ports;
using ZalmeVex.Devices.Accent;

namespace ZalmeVex.Devices.Fiscal;

/// <summary>
/// Finds a fiscal printer by asking it, rather than by knowing which one is
/// there.
/// </summary>
/// <remarks>
/// Asks a port for the printer's status and reports whether a printer
/// answers, and what it says about itself while it does.
/// </remarks>
public static class FiscalProbe
{
    /// <summary>Every printer the two drivers know.</summary>
    public static IReadOnlyList<string> Models { get; } =
        ["PF550", "PF700", "SY55", "SY46", "SY250"];

    /// <summary>
    /// Rates the supported printers can be set to.
    /// </summary>
    public static IReadOnlyList<int> BaudRates { get; } = [9600, 19200, 38400, 57600, 115200];

    /// <summary>
    /// The COM ports the operating system knows about, in number order.
    /// </summary>
    /// <remarks>
    /// Nothing is opened to find them: a port another program holds is still
    /// listed, and a port is listed for a USB-to-serial adapter whether or not
    /// anything is plugged into it — so a name returned here is a hypothesis
    /// about a cable, not evidence of a printer behind it, which is what
    /// <see cref="TryAsync"/> is for.
    /// </remarks>
    public static IReadOnlyList<string> Ports()
    {
        try
        {
            // Sorted by the digits in the name, so COM2 comes before COM10; names with no digits
            // sort last.
            return [.. System.IO.Ports.SerialPort.GetPortNames()
                .Distinct()
                .OrderBy(Number)
                .ThenBy(p => p, StringComparer.OrdinalIgnoreCase)];
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // The port list is read from the registry on Windows: a failure
            // there means no ports, not an application that should not start.
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// All the digits in a name are joined, and a number too large for an int also sorts last.
    /// </summary>
    private static int Number(string port) =>
        int.TryParse(new string(port.Where(char.IsDigit).ToArray()), out var number)
            ? number
            : int.MaxValue;

    /// <summary>
    /// Asks one port whether a printer of the given model answers there.
    /// </summary>
    /// <remarks>
    /// One attempt per exchange on a two-second timeout: the printer's status,
    /// and its clock when the driver can read it. Nothing is printed.
    /// </remarks>
    public static async Task<FiscalProbeResult> TryAsync(
        string kind, string port, int baud, string model,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(port))
            return FiscalProbeResult.No("Изберете порта.");

        IAccentTransport transport;
        if (string.Equals(kind, "tcp", StringComparison.OrdinalIgnoreCase))
        {
            var parts = port.Split(':');
            var tcpPort = parts.Length > 1 && int.TryParse(parts[1], out var p) ? p : 9560;
            transport = new TcpAccentTransport(parts[0], tcpPort);
        }
        else
        {
            transport = new SerialAccentTransport(port, baud);
        }

        // The channel is disposed when the probe ends, so the port is freed for the next try or
        // for the real device.
        await using var channel = new AccentChannel(transport, null)
        {
            Timeout = TimeSpan.FromSeconds(2),
            Attempts = 1,
        };

        // The model decides which driver reads the printer's replies.
        IFiscalDevice device = FiscalDeviceFactory.IsSyFamily(model)
            ? new Sy55FiscalDevice(channel, new Sy55DeviceOptions { Model = model }, null)
            : new AccentFiscalDevice(channel, new AccentDeviceOptions { Model = model }, null);

        try
        {
            var status = await device.GetStatusAsync(cancellationToken).ConfigureAwait(false);
            if (!status.IsOnline)
                return FiscalProbeResult.No(status.Message ?? "Апаратот не одговара.");

            // The clock is read only when the driver implements IFiscalOperations; otherwise it
            // stays null.
            DateTime? clock = device is IFiscalOperations ops
                ? await ops.GetClockAsync(cancellationToken).ConfigureAwait(false)
                : null;

            return new FiscalProbeResult(
                Found: true,
                Model: model,
                HasPaper: status.HasPaper,
                ReceiptIsOpen: status.ReceiptIsOpen,
                DeviceClock: clock,
                Message: status.Message ?? string.Empty);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return FiscalProbeResult.No(ex.Message);
        }
    }

    /// <summary>
    /// The first serial port on which a printer of the given model answers.
    /// </summary>
    public static async Task<(string Port, FiscalProbeResult Result)?> FindAsync(
        string model, int baud = 9600, CancellationToken cancellationToken = default)
    {
        // The port list is read once at the start; ports are tried one at a time in order, and the
        // first answer ends the search, so later ports are never tried.
        foreach (var port in Ports())
        {
            // The search is serial only; TCP addresses cannot be listed.
            var result = await TryAsync("serial", port, baud, model, cancellationToken)
                .ConfigureAwait(false);
            if (result.Found)
                return (port, result);
        }
        return null;
    }
}

/// <param name="HasPaper">
/// Whether the printer says a roll is loaded. Meaningful only when
/// <see cref="Found"/>.
/// </param>
/// <param name="ReceiptIsOpen">
/// Whether the printer reports a fiscal receipt left open.
/// </param>
/// <param name="DeviceClock">
/// The date and time the printer has on it. Absent on a device that does not
/// say the time.
/// </param>
public readonly record struct FiscalProbeResult(
    bool Found,
    string Model,
    bool HasPaper,
    bool ReceiptIsOpen,
    DateTime? DeviceClock,
    string Message)
{
    /// <summary>
    /// A failed result has an empty model and no clock; only the message carries information.
    /// </summary>
    public static FiscalProbeResult No(string message) =>
        new(false, string.Empty, false, false, null, message);

    /// <summary>
    /// One line a shopkeeper can read, built from what the printer said —
    /// never invented.
    /// </summary>
    public string Describe()
    {
        if (!Found)
            return $"Не е пронајден апарат. {Message}".Trim();

        var parts = new List<string> { $"Пронајден {Model}" };
        if (DeviceClock is { } clock)
            parts.Add($"часовник {clock:dd.MM.yyyy HH:mm:ss}");
        if (!HasPaper)
            parts.Add("НЕМА ХАРТИЈА");
        if (ReceiptIsOpen)
            parts.Add("има отворена сметка");
        return string.Join(" · ", parts);
    }
}
