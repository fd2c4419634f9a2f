/*
 * Reads the fiscal settings from the store and turns them into a ready printer driver. If the kind
 * is not serial or tcp, it returns a stub device. If no port or address is set, it returns an
 * unconfigured device with an operator message. Otherwise it wraps a TCP or serial transport in an
 * AccentChannel and picks the SY or FP driver by model. That model choice also sets the default
 * password, how a blank till number is handled, and whether the channel repeats after silence.
 */
using Microsoft.Extensions.Logging;
using ZalmeVex.Core.Ports;
using ZalmeVex.Devices.Accent;

namespace ZalmeVex.Devices.Fiscal;

/// <summary>
/// A fiscal printer, built from the settings table.
/// </summary>
/// <remarks>
/// The FP line (PF550, PF700) and the SY line (SY55, SY46, SY250); the stored
/// model decides which driver is used. The settings are the device kind, port,
/// baud rate, model, operator, password, till number and the paper-cut switch.
/// <see cref="UnconfiguredFiscalDevice"/> stands in when no port or address is set.
/// </remarks>
public static class FiscalDeviceFactory
{
    public const string KindKey = "fiscal.kind";
    public const string PortKey = "fiscal.port";
    public const string BaudKey = "fiscal.baud";
    public const string ModelKey = "fiscal.model";
    public const string OperatorKey = "fiscal.operator";
    public const string OperatorPasswordKey = "fiscal.operatorPassword";
    public const string TillNumberKey = "fiscal.tillNumber";
    public const string CutPaperKey = "fiscal.cutPaper";

    public static async Task<IFiscalDevice> CreateAsync(
        ISettingsStore settings,
        ILoggerFactory? loggerFactory = null,
        CancellationToken cancellationToken = default)
    {
        // A missing kind counts as "stub". Trimming and lowercasing let " TCP " match "tcp".
        var kind = (await settings.GetAsync(KindKey, cancellationToken).ConfigureAwait(false)
                   ?? "stub").Trim().ToLowerInvariant();

        // Any other value, including an empty one, stops here, so the port and other keys are
        // never read.
        if (kind is not "serial" and not "tcp")
            return new StubFiscalDevice("Stub fiscal device", 1);

        var port = (await settings.GetAsync(PortKey, cancellationToken).ConfigureAwait(false)
                    ?? string.Empty).Trim();
        // The port is trimmed first, so a whitespace-only value also counts as missing. The
        // message names the address for tcp and the port for serial.
        if (port.Length == 0)
            return new UnconfiguredFiscalDevice(kind == "tcp"
                ? "Фискалниот апарат не е поставен до крај: недостасува адресата. " +
                  "Администрација → Фискален апарат → „Промени апарат“."
                : "Фискалниот апарат не е поставен до крај: недостасува портата. " +
                  "Администрација → Фискален апарат → „Промени апарат“.");

        var model = await Read(settings, ModelKey, "PF550", cancellationToken).ConfigureAwait(false);
        var operatorCode = await Read(settings, OperatorKey, "1", cancellationToken).ConfigureAwait(false);
        // The SY check runs on the value after the fallback, so a blank model becomes PF550 and
        // uses the FP driver.
        var sy = IsSyFamily(model);
        var operatorPassword = await Read(
            settings, OperatorPasswordKey, sy ? "1" : "0000",
            cancellationToken).ConfigureAwait(false);
        // On the SY line a blank till number stays blank.
        var tillNumber = sy
            ? (await settings.GetAsync(TillNumberKey, cancellationToken).ConfigureAwait(false))?.Trim() ?? string.Empty
            : await Read(settings, TillNumberKey, "1", cancellationToken).ConfigureAwait(false);

        IAccentTransport transport;
        if (kind == "tcp")
        {
            // For tcp the port setting holds host and port, so "printer:9100" connects to printer
            // on 9100. Without a colon, or with a non-numeric part after it, the port is 9560.
            var parts = port.Split(':');
            var host = parts[0];
            var tcpPort = parts.Length > 1 && int.TryParse(parts[1], out var p) ? p : 9560;
            transport = new TcpAccentTransport(host, tcpPort);
        }
        else
        {
            // A missing, non-numeric, zero or negative baud rate falls back to 9600.
            var baud = int.TryParse(
                await settings.GetAsync(BaudKey, cancellationToken).ConfigureAwait(false),
                out var b) && b > 0 ? b : 9600;
            transport = new SerialAccentTransport(port, baud);
        }

        // Repeat-after-silence is switched off only for the SY line.
        var channel = new AccentChannel(transport, loggerFactory?.CreateLogger<AccentChannel>())
        {
            RepeatAfterSilence = !sy,
        };

        if (sy)
        {
            return new Sy55FiscalDevice(
                channel,
                new Sy55DeviceOptions
                {
                    Model = model,
                    OperatorCode = operatorCode,
                    OperatorPassword = operatorPassword,
                    TillNumber = tillNumber,
                },
                loggerFactory?.CreateLogger<Sy55FiscalDevice>());
        }

        // The paper-cut switch is read only on this FP path; the SY options built above carry no
        // such setting.
        var options = new AccentDeviceOptions
        {
            Model = model,
            OperatorCode = operatorCode,
            OperatorPassword = operatorPassword,
            TillNumber = tillNumber,
            CutPaper = await settings.GetBoolAsync(CutPaperKey, false, cancellationToken).ConfigureAwait(false),
        };

        return new AccentFiscalDevice(channel, options, loggerFactory?.CreateLogger<AccentFiscalDevice>());
    }

    /// <summary>
    /// Whether a model number belongs to the SY line.
    /// </summary>
    public static bool IsSyFamily(string model) =>
        model.Trim().StartsWith("SY", StringComparison.OrdinalIgnoreCase);

    private static async Task<string> Read(
        ISettingsStore settings, string key, string fallback, CancellationToken cancellationToken)
    {
        var value = await settings.GetAsync(key, cancellationToken).ConfigureAwait(false);
        // A null or blank value gives the fallback. Anything else comes back trimmed.
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }
}
