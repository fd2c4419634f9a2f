using System.Diagnostics;
using Microsoft.Extensions.Logging;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Printing;

/// <summary>
/// The printers the till can reach: the one the settings name (built by
/// <see cref="SlipPrinterFactory"/>) and the queues the operating system holds.
/// </summary>
public static class SlipPrinterTargets
{
    /// <summary>The slip printer the settings name.</summary>
    public static Task<ISlipPrinter> CreateAsync(ISettingsStore settings, ILoggerFactory? loggerFactory = null,
        CancellationToken cancellationToken = default)
        => SlipPrinterFactory.CreateAsync(settings, loggerFactory, cancellationToken);

    /// <summary>The printers installed in Windows.</summary>
    public static IReadOnlyList<string> WindowsQueues() => WindowsSlipPrinter.Installed();

    /// <summary>The CUPS queues (<c>lpstat -e</c>); none when CUPS is not there.</summary>
    public static IReadOnlyList<string> CupsQueues()
    {
        try
        {
            using var lpstat = Process.Start(new ProcessStartInfo("lpstat", "-e")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            });
            if (lpstat is null)
                return [];
            var output = lpstat.StandardOutput.ReadToEndAsync();
            if (!lpstat.WaitForExit(5000) || lpstat.ExitCode != 0)
                return [];
            return output.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return [];
        }
    }
}
