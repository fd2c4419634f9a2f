/*
 * Builds a DiagnosticsReport from services resolved out of the container and opens the diagnostics
 * page with it. GetRequiredService throws when a service is not registered, so a missing
 * dependency fails before the page opens.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Stratus;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Admin;

public static class DiagnosticsEntry
{
    [AdminEntry("diagnostics")]
    public static System.Threading.Tasks.Task OpenAsync(AdminContext context)
    {
        var services = context.Services;
        // The clock is resolved once and shared by the report and the page, so both read the same
        // time source.
        var clock = services.GetRequiredService<IClock>();
        var report = new DiagnosticsReport(
            clock,
            services.GetRequiredService<LocalBridge>(),
            services.GetRequiredService<MigrationRunner>(),
            services.GetRequiredService<ISettingsStore>(),
            services.GetRequiredService<ZalmeVex.Core.Application.TelemetryReport>(),
            services.GetRequiredService<TelemetryUploader>());
        return DialogLayer.Current.ShowAsync(new DiagnosticsPage(clock, report));
    }
}
