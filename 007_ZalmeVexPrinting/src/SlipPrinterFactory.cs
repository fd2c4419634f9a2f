using Microsoft.Extensions.Logging;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Printing;

/// <summary>
/// Builds the printer named in Settings. The choices are nothing, a Windows queue, a
/// thermal printer on a serial port or on the network, or a file for testing without
/// the till.
/// </summary>
public static class SlipPrinterFactory
{
    public const string KindKey = "slip.kind";

    public const string TargetKey = "slip.target";

    public const string BaudKey = "slip.baud";

    public const string ProfileKey = "slip.profile";

    public const string ColumnsKey = "slip.columns";

    public const string CodePageKey = "slip.codePage";

    /// <summary>The printer the settings name; nothing when none is set.</summary>
    public static async Task<ISlipPrinter> CreateAsync(
        ISettingsStore settings,
        ILoggerFactory? loggerFactory = null,
        CancellationToken cancellationToken = default)
    {
        var kind = ((await settings.GetAsync(KindKey, cancellationToken).ConfigureAwait(false)) ?? "none")
            .Trim().ToLowerInvariant();
        var target = ((await settings.GetAsync(TargetKey, cancellationToken).ConfigureAwait(false)) ?? string.Empty)
            .Trim();

        if (kind is "none" or "" || kind != "file" && target.Length == 0)
        {
            return new NullSlipPrinter();
        }

        var profile = await ProfileAsync(settings, target, cancellationToken).ConfigureAwait(false);
        var log = loggerFactory?.CreateLogger("ZalmeVex.Printing");

        switch (kind)
        {
            case "serial":
            {
                var baudText = await settings.GetAsync(BaudKey, cancellationToken).ConfigureAwait(false);
                var baud = int.TryParse(baudText, out var b) && b > 0 ? b : 9600;
                return new EscPosSlipPrinter(new SerialSlipTransport(target, baud), profile, log);
            }

            case "network":
            {
                var parts = target.Split(':');
                var port = parts.Length > 1 && int.TryParse(parts[1], out var p) ? p : 9100;
                return new EscPosSlipPrinter(new NetworkSlipTransport(parts[0], port), profile, log);
            }

            case "file":
                var file = target.Length > 0 ? target : "slips.txt";
                return new FileSlipPrinter(file, profile);

            default:
                return Queue(target, profile, log);
        }
    }

    /// <summary>
    /// A printer for a test, chosen by its name alone, with no settings and nothing saved.
    /// The cashier chooses between the printers that are here before saving, so each
    /// choice has to be testable on its own.
    /// </summary>
    public static ISlipPrinter ForTarget(string target, ILogger? log = null)
    {
        var name = (target ?? string.Empty).Trim();
        if (name.Length == 0)
        {
            return new NullSlipPrinter();
        }

        var profile = SlipPrinterProfile.For(name);
        switch (KindOf(name))
        {
            case "serial":
                return new EscPosSlipPrinter(new SerialSlipTransport(name, 9600), profile, log);

            case "network":
            {
                var parts = name.Split(':');
                var port = parts.Length > 1 && int.TryParse(parts[1], out var p) ? p : 9100;
                return new EscPosSlipPrinter(new NetworkSlipTransport(parts[0], port), profile, log);
            }

            case "file":
                return new FileSlipPrinter(name, profile);

            default:
                return Queue(name, profile, log);
        }
    }

    private static ISlipPrinter Queue(string target, SlipPrinterProfile profile, ILogger? log)
        => new WindowsSlipPrinter(target, profile, log);

    /// <summary>
    /// The printer's profile. It is the one named in settings, or else the one the target
    /// suggests. The columns and the code page set in settings override it.
    /// </summary>
    private static async Task<SlipPrinterProfile> ProfileAsync(
        ISettingsStore settings,
        string target,
        CancellationToken cancellationToken)
    {
        var profileKey = ((await settings.GetAsync(ProfileKey, cancellationToken).ConfigureAwait(false)) ?? string.Empty).Trim();
        var profile = SlipPrinterProfile.For(profileKey.Length > 0 ? profileKey : target);

        var columnsText = await settings.GetAsync(ColumnsKey, cancellationToken).ConfigureAwait(false);
        if (int.TryParse(columnsText, out var columns) && columns >= 8)
        {
            profile.Columns = columns;
        }

        var pageText = await settings.GetAsync(CodePageKey, cancellationToken).ConfigureAwait(false);
        if (byte.TryParse(pageText, out var page))
        {
            profile.EscPosCodePage = page;
        }

        return profile;
    }

    /// <summary>Every printer a cashier can choose, in the order the list shows them.</summary>
    public static IReadOnlyList<SlipPrinterTarget> Enumerate(string? simulatorFile = null)
    {
        var list = new List<SlipPrinterTarget>();
        foreach (var name in WindowsSlipPrinter.Installed())
        {
            list.Add(new SlipPrinterTarget(Kind: "windows", Target: name, Description: "Windows печатач"));
        }

        foreach (var port in SerialSlipTransport.Ports())
        {
            list.Add(new SlipPrinterTarget(Kind: "serial", Target: port, Description: "Сериски порт"));
        }

        if (!string.IsNullOrWhiteSpace(simulatorFile))
        {
            list.Add(new SlipPrinterTarget(
                Kind: "file",
                Target: simulatorFile,
                Description: "Симулатор — слиповите во датотека"));
        }

        return list;
    }

    /// <summary>
    /// What kind of printer a target name is, judged by the name alone. A .txt file is the
    /// simulator, and a COM port or a /dev/tty device is serial. A bare address, or a name with a port, is an
    /// Ethernet printer. Anything else is handed to the queue.
    /// </summary>
    public static string KindOf(string target)
    {
        var name = (target ?? string.Empty).Trim();
        if (name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
        {
            return "file";
        }

        if (name.StartsWith("COM", StringComparison.OrdinalIgnoreCase) || name.StartsWith("/dev/tty", StringComparison.Ordinal))
        {
            return "serial";
        }

        if (System.Text.RegularExpressions.Regex.IsMatch(name, @"^\d{1,3}(\.\d{1,3}){3}$"))
        {
            return "network";
        }

        return name.Contains(':') ? "network" : "windows";
    }
}
